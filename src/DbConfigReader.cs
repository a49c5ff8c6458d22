/// <summary>
/// Reads the POS database's connection string from the program's settings (ConnectionStrings:PosDb).
/// </summary>
public sealed class DbConfigReader
{
    private readonly IConfiguration _config;

    public DbConfigReader(IConfiguration config) { _config = config; }

    public string GetConnectionString() => _config.GetConnectionString("PosDb") ?? "";
}
