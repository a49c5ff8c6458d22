/*
 * Builds a test POS. Each instance has its own temp database file, filled from pos-data.sql, with
 * ReportApi.Map served over it on a loopback port chosen at start. xUnit calls InitializeAsync for
 * class fixtures, while schema-changing tests call StartAsync and dispose the instance themselves.
 */
using System.Data.SqlClient;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PelvaTro.Tests;

/// <summary>
/// A new stand-in database filled with pos-data.sql, with ReportApi.Map served on 127.0.0.1 over it, as the handheld sees it.
/// </summary>
public sealed class PosServer : IAsyncLifetime, IAsyncDisposable
{
    public const string Range = "from=2026-12-01&to=2026-12-03";

    /// <summary>
    /// The GUID gives each instance its own file, so one test's schema changes reach no other test.
    /// </summary>
    public string ConnectionString { get; } = "Data Source=" + Path.Combine(Path.GetTempPath(), "pelvatro-" + Guid.NewGuid().ToString("N") + ".db");
    public ReportDb Db { get; }
    public HttpClient Http { get; } = new();
    private WebApplication? _app;

    public PosServer()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:PosDb"] = ConnectionString }).Build();
        Db = new ReportDb(new DbConfigReader(config), new ReportOptions());
    }

    public async Task InitializeAsync()
    {
        await ExecuteAsync(File.ReadAllText("pos-data.sql"));
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        _app = builder.Build();
        ReportApi.Map(_app, Db);
        // Port 0 lets the OS choose a free port. After StartAsync, Urls holds the bound address,
        // which becomes the client's base address.
        _app.Urls.Add("http://127.0.0.1:0");
        await _app.StartAsync();
        Http.BaseAddress = new Uri(_app.Urls.First());
    }

    public static async Task<PosServer> StartAsync()
    {
        var pos = new PosServer();
        await pos.InitializeAsync();
        return pos;
    }

    public async Task<object?> ExecuteAsync(string sql)
    {
        using var conn = new SqlConnection(ConnectionString);
        conn.Open();
        using var cmd = new SqlCommand(sql, conn);
        // Text starting with upper-case SELECT returns its first value, and anything else returns
        // the count of affected rows.
        return sql.StartsWith("SELECT") ? await cmd.ExecuteScalarAsync() : await cmd.ExecuteNonQueryAsync();
    }

    public async Task<JsonElement> GetAsync(string path) => JsonDocument.Parse(await Http.GetStringAsync(path)).RootElement;

    public async ValueTask DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
        Http.Dispose();
    }

    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();
}

public static class Json
{
    public static decimal Dec(this JsonElement e, string name) => e.GetProperty(name).GetDecimal();
    public static string Str(this JsonElement e, string name) => e.GetProperty(name).GetString()!;
    /// <summary>
    /// JsonElement.ToString gives a number's raw text and True or False for booleans. That is why
    /// the tests compare strings such as "12" and "True".
    /// </summary>
    public static string[] Strs(this JsonElement list, params string[] names) => list.EnumerateArray().Select(x => string.Join("|", names.Select(n => x.GetProperty(n).ToString()))).ToArray();
}
