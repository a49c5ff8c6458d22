/*
 * Starts the report service: ensures the setting table, checks activation online, and on refusal
 * records the status, prints the device ID and exits with code 1 before any web host is built.
 * Otherwise it maps ReportApi, records RUNNING and serves on every address at the configured port.
 */
using PelvaTro;

// Settings come from appsettings.json beside the program, then from the environment (ConnectionStrings__PosDb, Report__Port).
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
// A missing Report section leaves Port at its default of 8899.
var options = builder.Configuration.GetSection("Report").Get<ReportOptions>() ?? new ReportOptions();
var db = new ReportDb(new DbConfigReader(builder.Configuration), options);

await db.EnsureSettingTableAsync();

var activation = new PdaStyleActivationService("PDA_REPORT", "PelvaTro");
var result = await activation.CheckOnlineAsync();
if (!result.CanStart)
{
    await db.UpdateStartupStatusAsync(result.Status, result.Message);
    Console.WriteLine("Activation refused (" + result.Status + "): " + result.Message);
    Console.WriteLine("Device ID: " + result.DeviceId);
    return 1;
}

var info = await db.GetOrCreateRemoteReportInfoAsync(options.Port);
Console.WriteLine("Shop UUID: " + info?.ShopUuid + "  port: " + info?.Port);

var app = builder.Build();
ReportApi.Map(app, db);
await db.UpdateStartupStatusAsync("RUNNING", result.Message);
await app.RunAsync("http://*:" + options.Port);
return 0;
