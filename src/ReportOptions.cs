/// <summary>
/// The report service's settings (section Report).
/// </summary>
public sealed class ReportOptions
{
    public int Port { get; set; } = 8899;
}

public sealed record RemoteReportInfo(string ShopUuid, int Port);

public sealed record ReportUser(int UserId, string LoginName, string FullName, string Role);
