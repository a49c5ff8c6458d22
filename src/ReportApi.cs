/// <summary>
/// The HTTP routes that the handheld report app calls; each hands its query to ReportDb and answers its result as JSON.
/// </summary>
public static class ReportApi
{
    public static void Map(IEndpointRouteBuilder app, ReportDb db)
    {
        app.MapGet("/api/status", () => db.GetStatusAsync());
        app.MapGet("/api/system", () => db.GetSystemAsync());
    }
}
