/*
 * Maps the report routes onto the host. Each route is a one-line lambda that takes its arguments
 * from the query string, route or JSON body and awaits one ReportDb method. Plain results go out
 * as JSON. Where the ReportDb call can give null, the route turns that into 401 for logins or 404
 * for single orders, purchases and images.
 */
using System.Text;

/// <summary>
/// The HTTP routes that the handheld report app calls; each hands its query to ReportDb and answers its result as JSON.
/// </summary>
public static class ReportApi
{
    public sealed record LoginRequest(int UserId, string? Password);
    public sealed record AppLoginRequest(string? LoginName, string? PasswordMd5);

    public static void Map(IEndpointRouteBuilder app, ReportDb db)
    {
        app.MapGet("/api/status", () => db.GetStatusAsync());
        app.MapGet("/api/system", () => db.GetSystemAsync());

        app.MapGet("/api/login-users", () => db.GetLoginUsersAsync());
        // A null Password is sent as an empty string. The is { } pattern answers 200 with the user
        // as JSON, and 401 when ValidateUserAsync gives null.
        app.MapPost("/api/login", async (LoginRequest r) => await db.ValidateUserAsync(r.UserId, r.Password ?? "") is { } user ? Results.Ok(user) : Results.Unauthorized());
        // A null LoginName or PasswordMd5 also becomes an empty string, and the tests expect an
        // empty login name to be refused.
        app.MapPost("/api/app-login", async (AppLoginRequest r) => await db.ValidateAppUserAsync(r.LoginName ?? "", r.PasswordMd5 ?? "") is { } user ? Results.Ok(user) : Results.Unauthorized());

        // from and to are required query values parsed as DateTime. Minimal APIs answer 400 when
        // either is missing or unparsable, before ReportDb is called.
        app.MapGet("/api/summary", (DateTime from, DateTime to) => db.GetSummaryAsync(from, to));
        app.MapGet("/api/trend", (DateTime from, DateTime to) => db.GetTrendAsync(from, to));
        app.MapGet("/api/analysis", (DateTime from, DateTime to) => db.GetAnalysisAsync(from, to));

        app.MapGet("/api/payments", (DateTime from, DateTime to) => db.GetPaymentsAsync(from, to));
        app.MapGet("/api/payments/detail", (DateTime from, DateTime to) => db.GetPaymentsDetailAsync(from, to));

        app.MapGet("/api/tax-req", (DateTime from, DateTime to) => db.GetTaxReqAsync(from, to));

        // take is 100 when absent, and any given value is passed on to ReportDb as it stands.
        app.MapGet("/api/orders", (DateTime from, DateTime to, int take = 100) => db.GetOrdersAsync(from, to, take));
        // The :int constraint makes a non-numeric id miss the route, which gives 404. An order
        // that ReportDb does not find also gives 404.
        app.MapGet("/api/orders/{salesId:int}", async (int salesId) => await db.GetOrderDetailAsync(salesId) is { } order ? Results.Ok(order) : Results.NotFound());

        app.MapGet("/api/products/top", (DateTime from, DateTime to, int take = 100) => db.GetTopProductsAsync(from, to, take));
        // Images go out as raw bytes with a generic binary type, so the client must tell the
        // format from the bytes themselves.
        app.MapGet("/api/products/{productId:int}/image", async (int productId) => await db.GetProductImageAsync(productId) is { } image ? Results.Bytes(image, "application/octet-stream") : Results.NotFound());
        app.MapGet("/api/categories", (DateTime from, DateTime to) => db.GetCategoriesAsync(from, to));

        app.MapGet("/api/sensitive/types", (DateTime from, DateTime to) => db.GetSensitiveTypesAsync(from, to));
        // A missing type becomes an empty string, and the tests expect all types to be listed
        // then.
        app.MapGet("/api/sensitive", (DateTime from, DateTime to, string? type, int take = 100) => db.GetSensitiveAsync(from, to, type ?? "", take));

        // Only q and stock get defaults (empty and "all"). categoryId, supplierId and taxRate
        // reach ReportDb as raw strings or null, so values such as "21,00" or "x" are left for
        // ReportDb to interpret.
        app.MapGet("/api/inventory", (string? q, string? categoryId, string? supplierId, string? taxRate, string? stock, int take = 100) => db.GetInventoryAsync(q ?? "", categoryId, supplierId, taxRate, stock ?? "all", take));
        app.MapGet("/api/inventory/categories", () => db.GetInventoryCategoriesAsync());
        app.MapGet("/api/inventory/suppliers", () => db.GetInventorySuppliersAsync());
        app.MapGet("/api/inventory/taxes", () => db.GetInventoryTaxesAsync());

        app.MapGet("/api/clients", (string? q, int take = 100) => db.GetClientsAsync(q ?? "", take));
        app.MapGet("/api/vip", (string? q, int take = 100) => db.GetVipAsync(q ?? "", take));

        app.MapGet("/api/staff", () => db.GetStaffAsync());

        app.MapGet("/api/devices", (DateTime from, DateTime to) => db.GetDevicesAsync(from, to));
        app.MapGet("/api/devices/report", (DateTime from, DateTime to) => db.GetDevicesReportAsync(from, to));

        app.MapGet("/api/suppliers", () => db.GetSuppliersAsync());
        app.MapGet("/api/suppliers/{supplierId:int}/sales", (int supplierId, DateTime from, DateTime to, int take = 100) => db.GetSupplierProductSalesAsync(supplierId, from, to, take));

        app.MapGet("/api/purchases", (DateTime from, DateTime to, int take = 100) => db.GetPurchasesAsync(from, to, take));
        app.MapGet("/api/purchases/{stockInId:int}", async (int stockInId) => await db.GetPurchaseAsync(stockInId) is { } purchase ? Results.Ok(purchase) : Results.NotFound());

        // The export is the HTML string from ExportHtmlAsync, encoded as UTF-8 and sent as a
        // download with the Excel media type and a file name built from the type. So type=payments
        // downloads payments.xls, and no type gives sales.xls.
        app.MapGet("/api/export", async (string? type, DateTime from, DateTime to, string? q) => Results.File(Encoding.UTF8.GetBytes(await db.ExportHtmlAsync(type ?? "sales", from, to, q ?? "")), "application/vnd.ms-excel", (type ?? "sales") + ".xls"));
    }
}
