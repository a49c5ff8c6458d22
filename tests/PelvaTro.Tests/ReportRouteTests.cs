/*
 * Calls the report routes over HTTP against one shared PosServer and checks the answers against
 * its seed data. xUnit builds the fixture once for the class, so no test here may write to the
 * database. The expected figures agree across routes: three tickets total 17, with 12 paid in cash
 * over two tickets and 3 + 2 by Visa and BIZUM on the third.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace PelvaTro.Tests;

public class ReportRouteTests : IClassFixture<PosServer>
{
    private const string Range = PosServer.Range;
    private readonly PosServer _pos;

    public ReportRouteTests(PosServer pos) { _pos = pos; }

    [Fact]
    public async Task StaffLogin_ListsManagersAndAcceptsTheirPasswords()
    {
        // Only Ana Admin and Berta are expected in the login list, while the staff route lists
        // four users.
        Assert.Equal(["Ana Admin", "Berta"], (await _pos.GetAsync("/api/login-users")).Strs("fullName"));
        var login = await _pos.Http.PostAsJsonAsync("/api/login", new { userId = 1, password = "secret" });
        Assert.Equal("admin", (await login.Content.ReadFromJsonAsync<ReportUser>())!.LoginName);
        // Convert.ToHexString gives upper-case hex, so the app route is expected to accept the
        // password's MD5 in that form.
        var md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("secret")));
        var appLogin = await _pos.Http.PostAsJsonAsync("/api/app-login", new { loginName = "admin", passwordMd5 = md5 });
        Assert.Equal(new ReportUser(1, "admin", "Ana Admin", "admin"), await appLogin.Content.ReadFromJsonAsync<ReportUser>());
    }

    /// <summary>
    /// Each case must give 401: a wrong password, a wrong hash, and a hash sent with an empty login
    /// name.
    /// </summary>
    [Theory]
    [InlineData("/api/login", "{\"userId\":1,\"password\":\"wrong\"}")]
    [InlineData("/api/app-login", "{\"loginName\":\"admin\",\"passwordMd5\":\"5ejs8258jri4f9r11uhb7172s0w1co80m\"}")]
    [InlineData("/api/app-login", "{\"loginName\":\"\",\"passwordMd5\":\"5eb65d433a752f20d1da4eb86c784c8a\"}")]
    public async Task Login_Refused_Answers401(string route, string body)
    {
        var response = await _pos.Http.PostAsync(route, new StringContent(body, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Sales_SummaryTrendAndAnalysis_CountPaidTicketsInTheRange()
    {
        var summary = await _pos.GetAsync("/api/summary?" + Range);
        // The average follows from the other figures: grandTotal 17 over ticketCount 3 is 5.666…,
        // expected as 5.67.
        Assert.Equal([3, 17, 0.5m, 2.54m, 0.21m, 17, 5.67m], new[] { "ticketCount", "subtotal", "discountAmount", "taxTotal", "reqTotal", "grandTotal", "averageTicket" }.Select(n => summary.Dec(n)));
        var trend = await _pos.GetAsync("/api/trend?" + Range);
        Assert.Equal(["2026-12-01", "2026-12-02"], trend.Strs("saleDate"));
        Assert.Equal(["12", "5"], trend.Strs("grandTotal"));
        var analysis = await _pos.GetAsync("/api/analysis?" + Range);
        Assert.Equal(["Ana Admin", "Berta"], analysis.GetProperty("users").Strs("userName"));
        Assert.Equal(0.5m, analysis.GetProperty("users")[0].Dec("discount"));
        // Hours split the same 17 as the two days of the trend: 12 at hour 10 and 5 at hour 13.
        Assert.Equal(["10", "13"], analysis.GetProperty("hours").Strs("saleHour"));
        Assert.Equal(["12", "5"], analysis.GetProperty("hours").Strs("total"));
    }

    [Fact]
    public async Task Payments_SumsNetOfChangeByMethodAndUser()
    {
        var payments = await _pos.GetAsync("/api/payments?" + Range);
        Assert.Equal(["Efectivo", "Visa", "BIZUM"], payments.Strs("methodName"));
        // 12 + 3 + 2 = 17 matches grandTotal. Efectivo covers two tickets, and Visa and BIZUM each
        // count the same third ticket.
        Assert.Equal(["12", "3", "2"], payments.Strs("amount"));
        Assert.Equal(["2", "1", "1"], payments.Strs("ticketCount"));
        var users = (await _pos.GetAsync("/api/payments/detail?" + Range)).GetProperty("users");
        // Detail rows are expected in user then method-name order, so Berta's BIZUM comes before
        // her Visa, although the method list above puts Visa first.
        Assert.Equal(["Ana Admin|Efectivo|12", "Berta|BIZUM|2", "Berta|Visa|3"], users.Strs("userName", "methodName", "amount"));
    }

    [Fact]
    public async Task TaxReq_SplitsByTaxAndReqRate()
    {
        var tax = await _pos.GetAsync("/api/tax-req?" + Range);
        Assert.Equal(14.25m, tax.GetProperty("summary").Dec("subtotal"));
        Assert.Equal(0.21m, tax.GetProperty("summary").Dec("reqTotal"));
        // Each expected base matches total / (1 + (tax + req) / 100) rounded to cents, for example
        // 5 / 1.262 = 3.96. The three bases add to the subtotal: 4.09 + 6.2 + 3.96 = 14.25. 3.96
        // at 5.2% gives the REQ total of 0.21.
        Assert.Equal(["10|0|4.09|4.5", "21|0|6.2|7.5", "21|5.2|3.96|5"], tax.GetProperty("byRate").Strs("taxRate", "reqRate", "baseAmount", "totalAmount"));
    }

    [Fact]
    public async Task Orders_ListsNewestFirstAndShowsOneOrder()
    {
        var orders = await _pos.GetAsync("/api/orders?take=2&" + Range);
        // take=2 keeps the two newest of the range's three tickets, and a ticket paid two ways
        // shows its methods joined by +.
        Assert.Equal(["T0003", "T0002"], orders.Strs("salesNo"));
        Assert.Equal("Visa+BIZUM", orders[1].Str("paymentText"));
        var order = await _pos.GetAsync("/api/orders/2");
        Assert.Equal("con recargo", order.GetProperty("header").Str("remark"));
        Assert.Equal(["Cerveza"], order.GetProperty("details").Strs("productName"));
        Assert.Equal(["Visa", "BIZUM"], order.GetProperty("payments").Strs("methodName"));
        Assert.Equal(HttpStatusCode.NotFound, (await _pos.Http.GetAsync("/api/orders/999")).StatusCode);
    }

    [Fact]
    public async Task Products_TopImageAndCategories()
    {
        var top = await _pos.GetAsync("/api/products/top?" + Range);
        // Top products are expected by amount, not quantity: Bocadillo 7.5, Cerveza 5, Agua 4.5,
        // although Agua sold 3 units against Cerveza's 2.
        Assert.Equal(["Bocadillo", "Cerveza", "Agua"], top.Strs("productName"));
        Assert.Equal(["False", "False", "True"], top.Strs("hasImage"));
        // Product 10, Agua, is the one with hasImage true and answers its stored bytes. Product 11
        // has no image and gets 404.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, await _pos.Http.GetByteArrayAsync("/api/products/10/image"));
        Assert.Equal(HttpStatusCode.NotFound, (await _pos.Http.GetAsync("/api/products/11/image")).StatusCode);
        var categories = await _pos.GetAsync("/api/categories?" + Range);
        // Category totals add up their products: Bebidas is Agua and Cerveza, 3 + 2 units and 4.5
        // + 5 = 9.5.
        Assert.Equal(["Bebidas|5|9.5", "Comida|2|7.5"], categories.Strs("categoryName", "qty", "amount"));
    }

    [Fact]
    public async Task Sensitive_CountsTypesAndFiltersByType()
    {
        var types = await _pos.GetAsync("/api/sensitive/types?" + Range);
        Assert.Equal(["DELETE_LINE|Borrar línea|2", "OPEN_DRAWER|Abrir cajón|1"], types.Strs("operationType", "operationTitle", "countValue"));
        // Logs are expected in descending logId order, so take=1 with no type keeps only log 3.
        Assert.Equal(["2", "1"], (await _pos.GetAsync("/api/sensitive?type=DELETE_LINE&" + Range)).Strs("logId"));
        Assert.Equal(["3"], (await _pos.GetAsync("/api/sensitive?take=1&" + Range)).Strs("logId"));
    }

    [Fact]
    public async Task Inventory_ListsProductsAndItsFilterChoices()
    {
        var all = await _pos.GetAsync("/api/inventory");
        // The inventory route takes no dates, and stock may be negative, as Cerveza's -3 shows.
        Assert.Equal(["Agua", "Cerveza", "Bocadillo"], all.Strs("productName"));
        Assert.Equal(["20", "-3", "0"], all.Strs("unitsInStock"));
        Assert.Equal(["Bebidas", "Comida"], (await _pos.GetAsync("/api/inventory/categories")).Strs("className"));
        Assert.Equal(["Aguas SA", "Panes SL"], (await _pos.GetAsync("/api/inventory/suppliers")).Strs("supplierName"));
        Assert.Equal(["10", "21"], (await _pos.GetAsync("/api/inventory/taxes")).Strs("taxRate"));
    }

    /// <summary>
    /// Product ids are 10 Agua (stock 20), 12 Cerveza (-3) and 11 Bocadillo (0), so each stock
    /// filter picks by sign: ge0 gives 10 and 11, gt0 only 10. taxRate is sent as text with a
    /// decimal comma. The last case expects the values x, 0, empty and any to filter nothing.
    /// </summary>
    [Theory]
    [InlineData("q=cer", "12")]
    [InlineData("categoryId=2", "11")]
    [InlineData("supplierId=1", "10,12")]
    [InlineData("taxRate=21,00", "12,11")]
    [InlineData("stock=ge0", "10,11")]
    [InlineData("stock=eq0", "11")]
    [InlineData("stock=lt0", "12")]
    [InlineData("stock=gt0", "10")]
    [InlineData("categoryId=x&supplierId=0&taxRate=&stock=any", "10,12,11")]
    public async Task Inventory_Filters(string query, string productIds)
    {
        Assert.Equal(productIds, string.Join(",", (await _pos.GetAsync("/api/inventory?" + query)).Strs("productId")));
    }

    [Fact]
    public async Task Clients_SearchesActiveClientsAndVip()
    {
        // Both clients are active, only Luis Vip counts as VIP, and the fragment 622 matches Marta
        // alone.
        Assert.Equal(["Luis Vip", "Marta"], (await _pos.GetAsync("/api/clients")).Strs("nameEs"));
        Assert.Equal(["Marta"], (await _pos.GetAsync("/api/clients?q=622")).Strs("nameEs"));
        Assert.Equal(["Luis Vip"], (await _pos.GetAsync("/api/vip")).Strs("nameEs"));
    }

    [Fact]
    public async Task Staff_ListsActiveUsersFirst()
    {
        var staff = await _pos.GetAsync("/api/staff");
        Assert.Equal(["Ana Admin", "Berta", "Carlos", "Zoe"], staff.Strs("fullName"));
        Assert.Equal(["True", "True", "True", "False"], staff.Strs("isActive"));
    }

    [Fact]
    public async Task Devices_TotalsByPosAndByUserAndMethod()
    {
        var devices = await _pos.GetAsync("/api/devices?" + Range);
        // Devices split the same 17: CAJA1 holds the two cash tickets of 12, and CAJA2 holds the
        // Visa and BIZUM ticket of 5.
        Assert.Equal(["CAJA1|2|12", "CAJA2|1|5"], devices.Strs("deviceName", "tickets", "total"));
        var details = (await _pos.GetAsync("/api/devices/report?" + Range)).GetProperty("details");
        Assert.Equal(["CAJA1|Ana Admin|Efectivo|12", "CAJA2|Berta|BIZUM|2", "CAJA2|Berta|Visa|3"], details.Strs("deviceName", "userName", "methodName", "amount"));
    }

    [Fact]
    public async Task Suppliers_ListsStockAndProductSales()
    {
        var suppliers = await _pos.GetAsync("/api/suppliers");
        // Aguas SA's 17 units are Agua's 20 plus Cerveza's -3. Cerrado has no products but is
        // still listed here, although the inventory supplier list leaves it out.
        Assert.Equal(["Aguas SA|2|17", "Cerrado|0|0", "Panes SL|1|0"], suppliers.Strs("supplierName", "productCount", "unitsInStock"));
        var sales = await _pos.GetAsync("/api/suppliers/1/sales?" + Range);
        Assert.Equal(["Agua|3|2|4.5", "Cerveza|2|1|5"], sales.Strs("productName", "qty", "tickets", "amount"));
    }

    [Fact]
    public async Task Purchases_ListsDocumentsAndShowsOne()
    {
        var purchases = await _pos.GetAsync("/api/purchases?" + Range);
        Assert.Equal(["E-2", "E-1"], purchases.GetProperty("headers").Strs("docNo"));
        Assert.Equal(["Aguas SA|10", "Panes SL|8"], purchases.GetProperty("suppliers").Strs("supplierName", "totalAmount"));
        // Product totals are expected to follow realQuantity: the line of purchase 1 ordered as 5
        // and received as 4 counts as Cerveza 4, and Aguas SA's 10 is 5 + 5.
        Assert.Equal(["Bocadillo|4|8", "Agua|10|5", "Cerveza|4|5"], purchases.GetProperty("products").Strs("productName", "qty", "amount"));
        var purchase = await _pos.GetAsync("/api/purchases/1");
        Assert.Equal("Aguas SA", purchase.GetProperty("header").Str("supplierName"));
        Assert.Equal(["10|10|5", "5|4|5"], purchase.GetProperty("details").Strs("quantity", "realQuantity", "amount"));
        Assert.Equal("8", (await _pos.GetAsync("/api/purchases/2")).GetProperty("details")[0].GetProperty("amount").ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await _pos.Http.GetAsync("/api/purchases/99")).StatusCode);
    }

    [Fact]
    public async Task Export_AnswersTheRowsAsAnXlsDownload()
    {
        var response = await _pos.Http.GetAsync("/api/export?type=payments&" + Range);
        Assert.Equal("application/vnd.ms-excel", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("payments.xls", response.Content.Headers.ContentDisposition!.FileName);
        // The body holds HTML table rows despite the Excel type. The cash row repeats the payments
        // list: 12 over 2 tickets.
        Assert.Contains("<tr><td>Efectivo</td><td>12</td><td>2</td></tr>", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Each case names a row that the export type must contain and a row from another report that
    /// it must not contain. type=Orders checks that a capitalised type still gives order rows.
    /// </summary>
    [Theory]
    [InlineData("type=products", "<td>Bocadillo</td>", "<td>T0003</td>")]
    [InlineData("type=categories", "<td>Comida</td>", "<td>Bocadillo</td>")]
    [InlineData("type=sensitive", "<td>OPEN_DRAWER</td>", "<td>Comida</td>")]
    [InlineData("type=inventory&q=cer", "<td>Cerveza</td>", "<td>Agua</td>")]
    [InlineData("type=vip", "<td>Luis Vip</td>", "<td>Marta</td>")]
    [InlineData("type=clients&q=mar", "<td>Marta</td>", "<td>Luis Vip</td>")]
    [InlineData("type=devices", "<td>CAJA2</td>", "<td>Efectivo</td>")]
    [InlineData("type=Orders", "<td>T0003</td>", "<td>T0005</td>")]
    public async Task Export_EachTypeGivesItsOwnRows(string query, string row, string notRow)
    {
        var html = await _pos.Http.GetStringAsync("/api/export?" + query + "&" + Range);
        Assert.Contains(row, html);
        Assert.DoesNotContain(notRow, html);
    }
}
