using System.Data.SqlClient;
using System.Diagnostics;

namespace PelvaTro.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_RefusedByActivation_RecordsRefusalAndExitsNonZero()
    {
        // The server is built but not started: only its database file is used, and the program
        // creates the schema on first open.
        var pos = new PosServer();
        // The built program runs as its own process, so it reads ConnectionStrings__PosDb from the
        // environment as Program.cs does.
        var start = new ProcessStartInfo("dotnet", "PelvaTro.dll") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        start.Environment["ConnectionStrings__PosDb"] = pos.ConnectionString;
        using var program = Process.Start(start)!;
        var output = await program.StandardOutput.ReadToEndAsync();
        // The 60-second limit stops a hung start from stalling the test run.
        await program.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.NotEqual(0, program.ExitCode);
        Assert.Matches(@"Device ID: WIN_[0-9A-F]{24}", output);
        var status = (string)(await pos.ExecuteAsync("SELECT LastStatus FROM dbo.RemoteReportSetting WHERE ID=1"))!;
        var message = (string)(await pos.ExecuteAsync("SELECT LastMessage FROM dbo.RemoteReportSetting WHERE ID=1"))!;
        // The row must hold the refusal status, not INIT.
        Assert.NotEqual("INIT", status);
        Assert.Contains("(" + status + "): " + message, output);
    }

    [Fact]
    public async Task ShopRegistration_GivesOneUuidThatStatusAndSystemShow()
    {
        await using var pos = await PosServer.StartAsync();
        // Calling it twice must still leave exactly one settings row.
        await pos.Db.EnsureSettingTableAsync();
        await pos.Db.EnsureSettingTableAsync();
        Assert.Equal(1L, await pos.ExecuteAsync("SELECT COUNT(*) FROM dbo.RemoteReportSetting"));

        var info = await pos.Db.GetOrCreateRemoteReportInfoAsync(9100);
        Assert.StartsWith("hm-", info!.ShopUuid);
        Assert.Equal(info, await pos.Db.GetOrCreateRemoteReportInfoAsync(9100));
        Assert.Equal(info.ShopUuid, await pos.ExecuteAsync("SELECT ShopUUID FROM dbo.ShopInfo WHERE ShopID=1"));
        Assert.Equal(1L, await pos.ExecuteAsync("SELECT COUNT(*) FROM dbo.ShopInfo"));
        Assert.Equal(info.ShopUuid, await pos.ExecuteAsync("SELECT ShopUUID FROM dbo.RemoteReportSetting WHERE ID=1"));
        // A second database gets a different token, so the token is not a fixed value.
        await using var other = new PosServer();
        await other.Db.EnsureSettingTableAsync();
        await other.Db.GetOrCreateRemoteReportInfoAsync(9100);
        const string token = "SELECT ReportToken FROM dbo.RemoteReportSetting WHERE ID=1";
        Assert.NotEqual(await pos.ExecuteAsync(token), await other.ExecuteAsync(token));

        var status = await pos.GetAsync("/api/status");
        Assert.Equal(info.ShopUuid, status.Str("shopUuid"));
        Assert.Equal("Tienda Sol", status.Str("shopName"));
        // /api/status and /api/system give different ports here: 8899, and the 9100 passed at
        // registration.
        Assert.Equal(8899, status.Dec("port"));
        var system = await pos.GetAsync("/api/system");
        Assert.Equal(info.ShopUuid, system.GetProperty("shop").Str("shopUuid"));
        Assert.Equal("Tienda Sol", system.GetProperty("shop").Str("storeName"));
        Assert.Equal(info.ShopUuid, system.GetProperty("remoteReport").Str("shopUuid"));
        Assert.Equal(9100, system.GetProperty("remoteReport").Dec("reportPort"));
    }
}
