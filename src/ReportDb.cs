/*
 * Serves a reporting API's data needs from a SQL Server database: each public method runs
 * parameterized queries and maps every row into an anonymous object or a small record. Most public
 * methods open a fresh connection through Open and dispose it when they return. Rows are read
 * through the shared ReadList helper and the Str/Int/Dec family of converters, which turn DBNull
 * into fixed defaults. HasTableAsync and HasColumnAsync probe the schema at run time, so several
 * queries change their SQL or return empty results when optional tables or columns are absent.
 * EnsureSettingTableAsync creates and seeds settings row ID 1, which later methods update or read.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text;

public sealed class ReportDb
{
    /// <summary>
    /// Source of the connection string. Open reads it again on every call, so each public method
    /// gets a connection built from the current value.
    /// </summary>
    private readonly DbConfigReader _cfg;
    /// <summary>
    /// Option set whose Port is used as the seeded default port and is echoed back by
    /// GetStatusAsync.
    /// </summary>
    private readonly ReportOptions _opt;

    public ReportDb(DbConfigReader cfg, ReportOptions opt) { _cfg = cfg; _opt = opt; }

    /// <summary>
    /// Returns a connection that is already open, and the caller owns it and must dispose it, which
    /// every caller does with a using declaration. Commands in a method run one after another on
    /// this single connection, so each reader has to be closed before the next command runs.
    /// </summary>
    private SqlConnection Open() { var c = new SqlConnection(_cfg.GetConnectionString()); c.Open(); return c; }
    /// <summary>
    /// Creates dbo.RemoteReportSetting when it is missing and seeds row ID 1 in one batch, so
    /// repeated calls do nothing once both exist. An existing row 1 is never modified here: a
    /// changed Port is not applied by this method. The seed row gets random GUID text for ShopUUID
    /// and ReportToken, and it inserts SchemaVersion 2 even though the column default is 1.
    /// </summary>
    public async Task EnsureSettingTableAsync()
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.RemoteReportSetting', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.RemoteReportSetting(
        ID INT NOT NULL PRIMARY KEY,
        Enabled BIT NOT NULL DEFAULT(1),
        ShopUUID NVARCHAR(100) NOT NULL,
        ReportPort INT NOT NULL DEFAULT(8899),
        ReportToken NVARCHAR(200) NOT NULL,
        LastStartTime DATETIME NULL,
        LastStatus NVARCHAR(50) NULL,
        LastMessage NVARCHAR(1000) NULL,
        CreateTime DATETIME NOT NULL DEFAULT(GETDATE()),
        UpdateTime DATETIME NOT NULL DEFAULT(GETDATE()),
        SchemaVersion INT NOT NULL DEFAULT(1)
    );
END;
IF NOT EXISTS (SELECT 1 FROM dbo.RemoteReportSetting WHERE ID=1)
BEGIN
    INSERT INTO dbo.RemoteReportSetting
    (ID, Enabled, ShopUUID, ReportPort, ReportToken, LastStartTime, LastStatus, LastMessage, CreateTime, UpdateTime, SchemaVersion)
    VALUES
    (1, 1, CONVERT(NVARCHAR(100), NEWID()), @port, CONVERT(NVARCHAR(200), NEWID()), NULL, N'INIT', N'PelvaTro v1.2 initialized', GETDATE(), GETDATE(), 2);
END", conn);
        // A non-positive port falls back to 8899. Port 0 or -1 gives 8899 and 9000 stays 9000. The
        // parameter only matters when the INSERT branch runs.
        cmd.Parameters.AddWithValue("@port", _opt.Port <= 0 ? 8899 : _opt.Port);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records the outcome of a startup attempt on settings row 1 and stamps both times with the
    /// server clock. Any exception, including a failure to connect, is caught and dropped, so
    /// callers get no signal. If row 1 does not exist the UPDATE silently touches zero rows, which
    /// is why EnsureSettingTableAsync has to run first.
    /// </summary>
    public async Task UpdateStartupStatusAsync(string status, string message)
    {
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand(@"UPDATE dbo.RemoteReportSetting
SET LastStartTime=GETDATE(), LastStatus=@s, LastMessage=@m, UpdateTime=GETDATE()
WHERE ID=1", conn);
            cmd.Parameters.AddWithValue("@s", status);
            cmd.Parameters.AddWithValue("@m", message);
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }
    /// <summary>
    /// Resolves the shop identifier in two steps. First it reads or creates ShopUUID on the first
    /// ShopInfo row. If anything in that step throws, it falls back to the value saved in settings
    /// row 1. It then writes the identifier, the normalized port and a new random report token into
    /// row 1. A new token is therefore generated on every call.
    /// </summary>
    public async Task<RemoteReportInfo?> GetOrCreateRemoteReportInfoAsync(int port)
    {
        using var conn = Open();
        // Starts empty so that finding no ShopInfo row leads to the "generate a new value" branch
        // below.
        string uuid = "";

        try
        {
            // Adds the ShopUUID column first so that the SELECT below does not fail against a
            // schema that lacks it.
            await EnsureShopUuidColumnAsync(conn);

            using var cmd = new SqlCommand("SELECT TOP 1 ShopID, ShopUUID FROM dbo.ShopInfo ORDER BY ShopID", conn);
            using var rd = await cmd.ExecuteReaderAsync();

            // A value of 0 means no ShopInfo row was read. It decides below between updating that
            // row and inserting a new one.
            int shopId = 0;
            if (await rd.ReadAsync())
            {
                shopId = Int(rd, "ShopID");
                uuid = Str(rd, "ShopUUID");
            }
            // The reader has to be closed before the UPDATE or INSERT runs on the same connection,
            // because a connection allows only one open reader unless multiple active result sets
            // are enabled.
            rd.Close();

            // A NULL column (read as "" by Str) or whitespace-only text both count as missing, so
            // a column that was just added leads to a newly generated value.
            if (string.IsNullOrWhiteSpace(uuid))
            {
                uuid = BuildNewShopUuid();

                // With an existing row, only that row is updated. Without one, a new ShopInfo row
                // is inserted with a fixed store name, so later "first row by ShopID" queries find
                // it.
                using var up = shopId > 0
                    ? new SqlCommand("UPDATE dbo.ShopInfo SET ShopUUID=@u, UpdateTime=GETDATE() WHERE ShopID=@id", conn)
                    : new SqlCommand("INSERT INTO dbo.ShopInfo (StoreName, ShopUUID) VALUES (N'OBSAREN', @u)", conn);

                up.Parameters.AddWithValue("@u", uuid);
                if (shopId > 0) up.Parameters.AddWithValue("@id", shopId);

                await up.ExecuteNonQueryAsync();
            }
        }
        catch
        {
            // Any failure in the ShopInfo block lands here and reuses the identifier already
            // stored in settings row 1. If that is NULL or not a string, a new one is generated,
            // but it is not written back to ShopInfo. This fallback query is not guarded, so an
            // error here propagates to the caller.
            using var saved = new SqlCommand("SELECT ShopUUID FROM dbo.RemoteReportSetting WHERE ID=1", conn);
            uuid = await saved.ExecuteScalarAsync() as string ?? BuildNewShopUuid();
        }

        try
        {
            // Persists the chosen identifier, the normalized port and a fresh GUID token. Failures
            // are ignored and do not change the return value, so the caller cannot tell whether
            // row 1 was updated.
            using var s = new SqlCommand(@"UPDATE dbo.RemoteReportSetting
SET ShopUUID=@u, ReportPort=@p, ReportToken=@t, UpdateTime=GETDATE()
WHERE ID=1", conn);
            s.Parameters.AddWithValue("@u", uuid);
            s.Parameters.AddWithValue("@p", port <= 0 ? 8899 : port);
            s.Parameters.AddWithValue("@t", Guid.NewGuid().ToString());
            await s.ExecuteNonQueryAsync();
        }
        catch { }

        // Normalizes the port the same way as the stored value, so a port of 0 returns 8899.
        return new RemoteReportInfo(uuid, port <= 0 ? 8899 : port);
    }

    /// <summary>
    /// COL_LENGTH returns NULL when the column does not exist, and only then is a nullable
    /// NVARCHAR(100) column added. Rows that already exist get NULL, which the caller treats as "no
    /// identifier yet".
    /// </summary>
    private static async Task EnsureShopUuidColumnAsync(SqlConnection conn)
    {
        using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.ShopInfo', 'ShopUUID') IS NULL
BEGIN
    ALTER TABLE dbo.ShopInfo ADD ShopUUID NVARCHAR(100) NULL
END", conn);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Builds a fixed prefix, the local date as eight digits (yyyyMMdd), a hyphen and a lowercase
    /// hyphenated GUID. That is 3 + 8 + 1 + 36 = 48 characters, which fits both NVARCHAR(100)
    /// columns.
    /// </summary>
    private static string BuildNewShopUuid()
    {
        return "hm-" + DateTime.Now.ToString("yyyyMMdd") + "-" + Guid.NewGuid().ToString().ToLowerInvariant();
    }
    /// <summary>
    /// Lists the active users who pass the role/permission filter: the role compared
    /// case-insensitively with NULL treated as empty, or either permission flag set. Admin roles
    /// sort first, then by FullName and LoginName. ValidateAppUserAsync and ValidateUserAsync
    /// repeat the same filter, so all three must change together.
    /// </summary>
    public async Task<List<object>> GetLoginUsersAsync()
    {
        using var conn = Open();

        using var cmd = new SqlCommand(@"
SELECT UserID, LoginName, FullName, Role
FROM dbo.Users
WHERE IsActive=1
  AND (LOWER(ISNULL(Role,'')) IN ('admin','manager','superadmin') OR ISNULL(Perm_Maintenance,0)=1 OR ISNULL(Perm_DailyClose,0)=1)
ORDER BY CASE WHEN LOWER(ISNULL(Role,''))='admin' THEN 0 ELSE 1 END, FullName, LoginName", conn);

        return await ReadList(cmd, rd => new
        {
            UserId = Int(rd, "UserID"),
            LoginName = Str(rd, "LoginName"),
            FullName = Str(rd, "FullName"),
            Role = Str(rd, "Role")
        });
    }

    /// <summary>
    /// Authenticates by login name and a hex MD5 string. Blank input after trimming returns null
    /// without touching the database. The matching user's PasswordHash column text is itself hashed
    /// here, so the caller must send the MD5 of the stored column value, not of a typed password.
    /// TOP 1 has no ORDER BY, so duplicate login names match an unspecified row.
    /// </summary>
    public async Task<ReportUser?> ValidateAppUserAsync(string loginName, string appPasswordMd5)
    {
        loginName = (loginName ?? "").Trim();
        appPasswordMd5 = (appPasswordMd5 ?? "").Trim();
        if (loginName.Length == 0 || appPasswordMd5.Length == 0) return null;

        using var conn = Open();

        using var cmd = new SqlCommand(@"
SELECT TOP 1 UserID, LoginName, FullName, Role, PasswordHash
FROM dbo.Users
WHERE LoginName=@login
  AND IsActive=1
  AND (LOWER(ISNULL(Role,'')) IN ('admin','manager','superadmin') OR ISNULL(Perm_Maintenance,0)=1 OR ISNULL(Perm_DailyClose,0)=1)", conn);

        cmd.Parameters.AddWithValue("@login", loginName);

        using var rd = await cmd.ExecuteReaderAsync();
        if (!await rd.ReadAsync()) return null;

        var dbPass = Str(rd, "PasswordHash");

        // Hashes the UTF-8 bytes of the stored text and formats the 16-byte digest as 32 hex
        // characters. A NULL column reads as "" through Str and hashes as the empty string. The
        // comparison ignores case, so uppercase client input also matches.
        var md5FromDb = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(dbPass ?? ""))).ToLowerInvariant();
        if (!string.Equals(md5FromDb, appPasswordMd5, StringComparison.OrdinalIgnoreCase))
            return null;

        // The reader is still positioned on the matched row, so the same record supplies the
        // returned fields.
        return new ReportUser(
            Int(rd, "UserID"),
            Str(rd, "LoginName"),
            Str(rd, "FullName"),
            Str(rd, "Role")
        );
    }
    /// <summary>
    /// Checks the password by exact equality with the PasswordHash column inside SQL, so the
    /// comparison follows that column's collation and SQL Server's rule of ignoring trailing spaces
    /// in = comparisons. A null password is sent as "" and can only match an empty stored value.
    /// </summary>
    public async Task<ReportUser?> ValidateUserAsync(int userId, string password)
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT TOP 1 UserID, LoginName, FullName, Role
FROM dbo.Users
WHERE UserID=@id
  AND PasswordHash=@p
  AND IsActive=1
  AND (LOWER(ISNULL(Role,'')) IN ('admin','manager','superadmin') OR ISNULL(Perm_Maintenance,0)=1 OR ISNULL(Perm_DailyClose,0)=1)", conn);
        cmd.Parameters.AddWithValue("@id", userId);
        cmd.Parameters.AddWithValue("@p", password ?? "");
        using var rd = await cmd.ExecuteReaderAsync();
        if (!await rd.ReadAsync()) return null;
        return new ReportUser(Int(rd, "UserID"), Str(rd, "LoginName"), Str(rd, "FullName"), Str(rd, "Role"));
    }

    /// <summary>
    /// Reads the first ShopInfo row by ShopID. When that table has no rows, the fallback object has
    /// only ok, shopName and port, so consumers must handle the missing shopName2, shopUuid and
    /// currencySymbol properties.
    /// </summary>
    public async Task<object> GetStatusAsync()
    {
        using var conn = Open();
        using var cmd = new SqlCommand("SELECT TOP 1 StoreName, StoreName2, ShopUUID, CurrencySymbol FROM dbo.ShopInfo ORDER BY ShopID", conn);
        using var rd = await cmd.ExecuteReaderAsync();
        if (await rd.ReadAsync())
            return new { ok = true, shopName = Str(rd, "StoreName"), shopName2 = Str(rd, "StoreName2"), shopUuid = Str(rd, "ShopUUID"), currencySymbol = Str(rd, "CurrencySymbol"), port = _opt.Port };
        return new { ok = true, shopName = "OBSAREN", port = _opt.Port };
    }

    /// <summary>
    /// Totals sales by payment time rather than sale time. Without a SalesPayment table it returns
    /// an all-zero object with the same property names. A sale counts once when at least one of its
    /// payments falls in [from, to), and only those in-range payments (Amount minus Change) make up
    /// GrandTotal. Header columns such as Subtotal are summed for the same set of sales, and rows
    /// with Status 9 are excluded, with a NULL status counting as 0.
    /// </summary>
    public async Task<object> GetSummaryAsync(DateTime from, DateTime to)
    {
        using var conn = Open();
        if (!await HasTableAsync(conn, "SalesPayment"))
            return new { ticketCount = 0, subtotal = 0m, discountAmount = 0m, taxTotal = 0m, reqTotal = 0m, grandTotal = 0m, averageTicket = 0m };

        // REQtotal is summed only when the column exists. Otherwise a typed zero keeps the
        // ReqTotal column, and so the result shape, the same.
        var hasReqHeader = await HasColumnAsync(conn, "SalesHeader", "REQtotal");
        var reqExpr = hasReqHeader ? "ISNULL(SUM(ISNULL(sh.REQtotal,0)),0)" : "CAST(0 AS DECIMAL(18,2))";

        // AverageTicket divides GrandTotal by the ticket count and casts to two decimals. For
        // example, payments of 10, 20 and 15.50 on three tickets give 45.50 / 3, stored as 15.17.
        // The CASE avoids dividing by zero when nothing matched.
        using var cmd = new SqlCommand($@"
;WITH PaidSales AS
(
    SELECT sp.SalesID,
           SUM(CAST(ISNULL(sp.Amount,0) - ISNULL(sp.[Change],0) AS DECIMAL(18,2))) PaidAmount
    FROM dbo.SalesPayment sp
    WHERE sp.PayTime >= @from AND sp.PayTime < @to
    GROUP BY sp.SalesID
)
SELECT COUNT(*) TicketCount,
       ISNULL(SUM(ISNULL(sh.Subtotal,0)),0) Subtotal,
       ISNULL(SUM(ISNULL(sh.DiscountAmount,0)),0) DiscountAmount,
       ISNULL(SUM(ISNULL(sh.TaxTotal,0)),0) TaxTotal,
       {reqExpr} ReqTotal,
       ISNULL(SUM(ps.PaidAmount),0) GrandTotal,
       CASE WHEN COUNT(*)=0 THEN CAST(0 AS DECIMAL(18,2))
            ELSE CAST(ISNULL(SUM(ps.PaidAmount),0) / COUNT(*) AS DECIMAL(18,2)) END AverageTicket
FROM PaidSales ps
INNER JOIN dbo.SalesHeader sh ON sh.SalesID = ps.SalesID
WHERE ISNULL(sh.Status,0) <> 9", conn);

        AddRange(cmd, from, to);
        using var rd = await cmd.ExecuteReaderAsync();
        // An aggregate without GROUP BY always returns exactly one row, even over zero input rows,
        // so the read result is not checked.
        await rd.ReadAsync();
        return new
        {
            ticketCount = Int(rd, "TicketCount"),
            subtotal = Dec(rd, "Subtotal"),
            discountAmount = Dec(rd, "DiscountAmount"),
            taxTotal = Dec(rd, "TaxTotal"),
            reqTotal = Dec(rd, "ReqTotal"),
            grandTotal = Dec(rd, "GrandTotal"),
            averageTicket = Dec(rd, "AverageTicket")
        };
    }

    /// <summary>
    /// Groups in-range payments by a display label. Method IDs 1 and 2 get fixed labels. Any other
    /// ID uses MethodCode unless it is empty, then MethodName, then a placeholder. Different IDs
    /// that resolve to the same label merge into one row. Amount is net of change, and TicketCount
    /// counts distinct sales per label.
    /// </summary>
    public async Task<List<object>> GetPaymentsAsync(DateTime from, DateTime to)
    {
        using var conn = Open();
        if (!await HasTableAsync(conn, "SalesPayment"))
            return new List<object>();

        using var cmd = new SqlCommand(@"
SELECT CASE WHEN sp.PayMethodID = 1 THEN N'Efectivo' WHEN sp.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName, N'Sin método')) END MethodName,
       ISNULL(SUM(CAST(ISNULL(sp.Amount,0) - ISNULL(sp.[Change],0) AS DECIMAL(18,2))),0) Amount,
       COUNT(DISTINCT sp.SalesID) TicketCount
FROM dbo.SalesPayment sp
INNER JOIN dbo.SalesHeader sh ON sh.SalesID = sp.SalesID
LEFT JOIN dbo.PayMethod pm ON pm.PayMethodID = sp.PayMethodID
WHERE sp.PayTime >= @from AND sp.PayTime < @to
  AND ISNULL(sh.Status,0) <> 9
GROUP BY CASE WHEN sp.PayMethodID = 1 THEN N'Efectivo' WHEN sp.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName, N'Sin método')) END
ORDER BY Amount DESC", conn);

        AddRange(cmd, from, to);
        return await ReadList(cmd, rd => new { methodName = Str(rd, "MethodName"), amount = Dec(rd, "Amount"), ticketCount = Int(rd, "TicketCount") });
    }

    /// <summary>
    /// Returns two breakdowns of the same payments. "methods" runs the same query as
    /// GetPaymentsAsync. "users" splits by the sale's user: FullName, else LoginName, else a
    /// placeholder, crossed with the method label. Each GROUP BY repeats its SELECT expression
    /// exactly, and the two must stay identical for SQL Server to accept the query.
    /// </summary>
    public async Task<object> GetPaymentsDetailAsync(DateTime from, DateTime to)
    {
        using var conn = Open();
        if (!await HasTableAsync(conn, "SalesPayment"))
            return new { methods = new List<object>(), users = new List<object>() };

        // ReadList disposes each command after reading it, which is why these commands are created
        // inline without their own using.
        var methods = await ReadList(SqlCommandExt.WithRange(new SqlCommand(@"
SELECT CASE WHEN sp.PayMethodID = 1 THEN N'Efectivo' WHEN sp.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName, N'Sin método')) END MethodName,
       ISNULL(SUM(CAST(ISNULL(sp.Amount,0) - ISNULL(sp.[Change],0) AS DECIMAL(18,2))),0) Amount,
       COUNT(DISTINCT sp.SalesID) TicketCount
FROM dbo.SalesPayment sp
INNER JOIN dbo.SalesHeader sh ON sh.SalesID = sp.SalesID
LEFT JOIN dbo.PayMethod pm ON pm.PayMethodID = sp.PayMethodID
WHERE sp.PayTime >= @from AND sp.PayTime < @to
  AND ISNULL(sh.Status,0) <> 9
GROUP BY CASE WHEN sp.PayMethodID = 1 THEN N'Efectivo' WHEN sp.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName, N'Sin método')) END
ORDER BY Amount DESC", conn), from, to), rd => new { methodName = Str(rd, "MethodName"), amount = Dec(rd, "Amount"), ticketCount = Int(rd, "TicketCount") });

        var users = await ReadList(SqlCommandExt.WithRange(new SqlCommand(@"
SELECT ISNULL(NULLIF(u.FullName,N''), ISNULL(NULLIF(u.LoginName,N''), N'Sin empleado')) UserName,
       CASE WHEN sp.PayMethodID = 1 THEN N'Efectivo' WHEN sp.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName,N'Sin método')) END MethodName,
       ISNULL(SUM(CAST(ISNULL(sp.Amount,0) - ISNULL(sp.[Change],0) AS DECIMAL(18,2))),0) Amount
FROM dbo.SalesPayment sp
INNER JOIN dbo.SalesHeader sh ON sh.SalesID = sp.SalesID
LEFT JOIN dbo.PayMethod pm ON pm.PayMethodID = sp.PayMethodID
LEFT JOIN dbo.Users u ON u.UserID = sh.UserID
WHERE sp.PayTime >= @from AND sp.PayTime < @to
  AND ISNULL(sh.Status,0) <> 9
GROUP BY ISNULL(NULLIF(u.FullName,N''), ISNULL(NULLIF(u.LoginName,N''), N'Sin empleado')),
         CASE WHEN sp.PayMethodID = 1 THEN N'Efectivo' WHEN sp.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName,N'Sin método')) END
ORDER BY UserName, MethodName", conn), from, to), rd => new { userName = Str(rd, "UserName"), methodName = Str(rd, "MethodName"), amount = Dec(rd, "Amount") });

        return new { methods, users };
    }

    /// <summary>
    /// Reports tax and REQ totals by sale time (SalesDateTime), not payment time, so its figures
    /// can differ from GetSummaryAsync for the same range. It needs no SalesPayment table. The REQ
    /// parts of the SQL are switched on or off by probing the columns first, so the output has the
    /// same shape either way.
    /// </summary>
    public async Task<object> GetTaxReqAsync(DateTime from, DateTime to)
    {
        using var conn = Open();
        var hasReqHeader = await HasColumnAsync(conn, "SalesHeader", "REQtotal");
        // The REQ detail columns count as present only when both exist. A schema with just one of
        // them is treated as having neither.
        var hasReqDetail = await HasColumnAsync(conn, "SalesDetail", "ReqRate") && await HasColumnAsync(conn, "SalesDetail", "LineaReq");

        var headerReqSum = hasReqHeader ? "ISNULL(SUM(REQtotal),0)" : "CAST(0 AS DECIMAL(18,2))";

// Subtotal is derived as GrandTotal minus TaxTotal minus REQ. For example, a sale of 121 with tax
// 21 and no REQ contributes 100. This aggregate yields a single row, which is unwrapped with
// FirstOrDefault at the end.
var summary = await ReadList(
    SqlCommandExt.WithRange(new SqlCommand($@"
SELECT COUNT(*) TicketCount,
       ISNULL(SUM(GrandTotal - ISNULL(TaxTotal,0) - {(hasReqHeader ? "ISNULL(REQtotal,0)" : "0")}),0) Subtotal,
       ISNULL(SUM(TaxTotal),0) TaxTotal,
       {headerReqSum} ReqTotal,
       ISNULL(SUM(GrandTotal),0) GrandTotal
FROM dbo.SalesHeader
WHERE SalesDateTime >= @from AND SalesDateTime < @to AND ISNULL(Status,0) <> 9", conn), from, to),
    rd => new
    {
        ticketCount = Int(rd, "TicketCount"),
        subtotal = Dec(rd, "Subtotal"),
        taxTotal = Dec(rd, "TaxTotal"),
        reqTotal = Dec(rd, "ReqTotal"),
        grandTotal = Dec(rd, "GrandTotal")
    });

// Without the detail REQ columns, ReqRate becomes a constant 0. Grouping is then by TaxRate alone,
// and ORDER BY ReqRate sorts on that constant alias.
var reqExpr = hasReqDetail ? "ReqRate" : "CAST(0 AS DECIMAL(9,4))";
var lineaReqExpr = hasReqDetail ? "ISNULL(SUM(LineaReq),0)" : "CAST(0 AS DECIMAL(18,2))";

// BaseAmount per rate is LineTotal minus LineTax minus LineaReq. A line of 110 with tax 10 and no
// REQ adds 100. TicketCount counts distinct sales per rate group, so a sale whose lines carry two
// rates is counted in both groups.
var byRate = await ReadList(
    SqlCommandExt.WithRange(new SqlCommand($@"
SELECT TaxRate, {reqExpr} ReqRate, COUNT(DISTINCT sd.SalesID) TicketCount, ISNULL(SUM(LineTotal - ISNULL(LineTax,0) - {(hasReqDetail ? "ISNULL(LineaReq,0)" : "0")}),0) BaseAmount, ISNULL(SUM(LineTax),0) TaxAmount, {lineaReqExpr} ReqAmount, ISNULL(SUM(LineTotal),0) TotalAmount
FROM dbo.SalesDetail sd
INNER JOIN dbo.SalesHeader sh ON sh.SalesID = sd.SalesID
WHERE sh.SalesDateTime >= @from AND sh.SalesDateTime < @to AND ISNULL(sh.Status,0) <> 9
GROUP BY TaxRate{(hasReqDetail ? ", ReqRate" : "")}
ORDER BY TaxRate, ReqRate", conn), from, to),
    rd => new
    {
        taxRate = Dec(rd, "TaxRate"),
        reqRate = Dec(rd, "ReqRate"),
        ticketCount = Int(rd, "TicketCount"),
        baseAmount = Dec(rd, "BaseAmount"),
        taxAmount = Dec(rd, "TaxAmount"),
        reqAmount = Dec(rd, "ReqAmount"),
        totalAmount = Dec(rd, "TotalAmount")
    });

return new { summary = summary.FirstOrDefault(), byRate };
    }

    /// <summary>
    /// Buckets non-excluded sales by calendar date of SalesDateTime. Dates without sales are absent
    /// from the list rather than present as zero rows. saleDate is formatted as yyyy-MM-dd.
    /// </summary>
    public async Task<List<object>> GetTrendAsync(DateTime from, DateTime to)
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT CONVERT(date, SalesDateTime) SaleDate, COUNT(*) TicketCount, ISNULL(SUM(GrandTotal),0) GrandTotal
FROM dbo.SalesHeader
WHERE SalesDateTime >= @from AND SalesDateTime < @to AND ISNULL(Status,0) <> 9
GROUP BY CONVERT(date, SalesDateTime)
ORDER BY SaleDate", conn);
        AddRange(cmd, from, to);
        return await ReadList(cmd, rd => new { saleDate = DateOnly(rd, "SaleDate"), ticketCount = Int(rd, "TicketCount"), grandTotal = Dec(rd, "GrandTotal") });
    }

    /// <summary>
    /// Lists the newest sales first, using SalesID to break ties between equal timestamps. take
    /// goes into TOP as a parameter and is not clamped here. The query reads sh.REQtotal directly,
    /// without the column probe used by the summary methods.
    /// </summary>
    public async Task<List<object>> GetOrdersAsync(DateTime from, DateTime to, int take)
    {
        using var conn = Open();
        // The OUTER APPLY joins each sale's payment labels with '+', and STUFF removes the leading
        // '+'. Two payments labelled A and B give "A+B", with no ORDER BY fixing their order. The
        // .value('.', ...) step turns escaped characters such as &amp; back into plain text. A
        // sale without payments yields NULL, shown as "".
        using var cmd = new SqlCommand(@"
SELECT TOP (@take) sh.SalesID, sh.SalesNo, sh.SalesDateTime, sh.Subtotal, sh.DiscountAmount, sh.TaxTotal, sh.REQtotal, sh.GrandTotal,
       sh.SalesDocType, sh.FacturaNo, ISNULL(u.FullName, '') UserName, ISNULL(c.NombreES, '') ClientName,
       ISNULL(pay.PaymentText, '') PaymentText
FROM dbo.SalesHeader sh
LEFT JOIN dbo.Users u ON u.UserID = sh.UserID
LEFT JOIN dbo.Clients c ON c.ClientID = sh.ClientID
OUTER APPLY (
    SELECT STUFF((
        SELECT N'+' + CASE WHEN sp2.PayMethodID = 1 THEN N'Efectivo' WHEN sp2.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName,N'')) END
        FROM dbo.SalesPayment sp2
        LEFT JOIN dbo.PayMethod pm ON pm.PayMethodID = sp2.PayMethodID
        WHERE sp2.SalesID = sh.SalesID
        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '') AS PaymentText
) pay
WHERE sh.SalesDateTime >= @from AND sh.SalesDateTime < @to AND ISNULL(sh.Status,0) <> 9
ORDER BY sh.SalesDateTime DESC, sh.SalesID DESC", conn);
        AddRange(cmd, from, to);
        cmd.Parameters.AddWithValue("@take", take);
        return await ReadList(cmd, rd => new
        {
            salesId = Int(rd, "SalesID"), salesNo = Str(rd, "SalesNo"), salesDateTime = Date(rd, "SalesDateTime"),
            subtotal = Dec(rd, "Subtotal"), discountAmount = Dec(rd, "DiscountAmount"), taxTotal = Dec(rd, "TaxTotal"), reqTotal = Dec(rd, "REQtotal"), grandTotal = Dec(rd, "GrandTotal"),
            salesDocType = Int(rd, "SalesDocType"), facturaNo = Str(rd, "FacturaNo"), userName = Str(rd, "UserName"), clientName = Str(rd, "ClientName"), paymentText = Str(rd, "PaymentText")
        });
    }

    /// <summary>
    /// Returns null when no sale has this ID. Otherwise it returns the header, its lines ordered by
    /// OrderNo then DetailID, and its payments ordered by PaymentID. Unlike the list queries, no
    /// Status filter applies, so sales with Status 9 can still be opened here.
    /// </summary>
    public async Task<object?> GetOrderDetailAsync(int salesId)
    {
        using var conn = Open();
        object? header = null;

        // The header command sits in its own block so that its reader is disposed before the next
        // two commands run on the same connection.
        using (var cmd = new SqlCommand(@"
SELECT TOP 1 sh.SalesID, sh.SalesNo, sh.SalesDateTime, sh.Subtotal, sh.DiscountAmount, sh.TaxTotal, sh.REQtotal, sh.GrandTotal,
       sh.Remark, sh.SalesDocType, sh.FacturaNo, ISNULL(u.FullName, '') UserName, ISNULL(c.NombreES, '') ClientName
FROM dbo.SalesHeader sh
LEFT JOIN dbo.Users u ON u.UserID = sh.UserID
LEFT JOIN dbo.Clients c ON c.ClientID = sh.ClientID
WHERE sh.SalesID=@salesId", conn))
        {
            cmd.Parameters.AddWithValue("@salesId", salesId);
            using var rd = await cmd.ExecuteReaderAsync();
            if (await rd.ReadAsync())
                header = new { salesId = Int(rd, "SalesID"), salesNo = Str(rd, "SalesNo"), salesDateTime = Date(rd, "SalesDateTime"), subtotal = Dec(rd, "Subtotal"), discountAmount = Dec(rd, "DiscountAmount"), taxTotal = Dec(rd, "TaxTotal"), reqTotal = Dec(rd, "REQtotal"), grandTotal = Dec(rd, "GrandTotal"), remark = Str(rd, "Remark"), salesDocType = Int(rd, "SalesDocType"), facturaNo = Str(rd, "FacturaNo"), userName = Str(rd, "UserName"), clientName = Str(rd, "ClientName") };
        }
        if (header == null) return null;

        // BarCode is always an empty string, kept so the row shape matches other product listings.
        // UserCode comes from a LEFT JOIN, so lines whose product is no longer in Articulo still
        // appear, with "".
        var details = await ReadList(SqlCommandExt.WithParam(new SqlCommand(@"
SELECT sd.OrderNo, sd.ProductID,
       CAST(N'' AS NVARCHAR(50)) AS BarCode,
       ISNULL(a.UserCode,N'') AS UserCode,
       sd.ProductName, sd.Qty, sd.UnitPrice, sd.DiscountRate, sd.TaxRate,
       sd.LineSubtotal, sd.LineTax, sd.LineaReq, sd.LineTotal, sd.CondimentText
FROM dbo.SalesDetail sd
LEFT JOIN dbo.Articulo a ON a.ProductID = sd.ProductID
WHERE sd.SalesID=@salesId
ORDER BY sd.OrderNo, sd.DetailID", conn), "@salesId", salesId), rd => new
        {
            orderNo = Int(rd, "OrderNo"),
            productId = Int(rd, "ProductID"),
            barcode = Str(rd, "BarCode"),
            usercode = Str(rd, "UserCode"),
            productName = Str(rd, "ProductName"),
            qty = Dec(rd, "Qty"),
            unitPrice = Dec(rd, "UnitPrice"),
            discountRate = Dec(rd, "DiscountRate"),
            taxRate = Dec(rd, "TaxRate"),
            lineSubtotal = Dec(rd, "LineSubtotal"),
            lineTax = Dec(rd, "LineTax"),
            lineaReq = Dec(rd, "LineaReq"),
            lineTotal = Dec(rd, "LineTotal"),
            condimentText = Str(rd, "CondimentText")
        });

        // Amount here is the raw payment amount, and Change is returned beside it rather than
        // subtracted as in the aggregate queries.
        var payments = await ReadList(SqlCommandExt.WithParam(new SqlCommand(@"
SELECT CASE WHEN sp.PayMethodID = 1 THEN N'Efectivo' WHEN sp.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName, N'Sin método')) END MethodName, sp.Amount, sp.PayTime, sp.Change
FROM dbo.SalesPayment sp LEFT JOIN dbo.PayMethod pm ON pm.PayMethodID=sp.PayMethodID
WHERE sp.SalesID=@salesId ORDER BY sp.PaymentID", conn), "@salesId", salesId), rd => new { methodName = Str(rd, "MethodName"), amount = Dec(rd, "Amount"), payTime = Date(rd, "PayTime"), change = Dec(rd, "Change") });

        return new { header, details, payments };
    }

    /// <summary>
    /// Ranks products by line total in the range. MAX(ProductName) picks a single name when lines
    /// of one ProductID were saved under different names. HasImage looks only at Articulo.Image,
    /// not at the other sources that GetProductImageAsync tries.
    /// </summary>
    public async Task<List<object>> GetTopProductsAsync(DateTime from, DateTime to, int take)
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT TOP (@take) sd.ProductID, MAX(sd.ProductName) ProductName, ISNULL(SUM(sd.Qty),0) Qty, ISNULL(SUM(sd.LineTotal),0) Amount,
       MAX(CASE WHEN DATALENGTH(a.Image) > 0 THEN 1 ELSE 0 END) HasImage
FROM dbo.SalesDetail sd INNER JOIN dbo.SalesHeader sh ON sh.SalesID = sd.SalesID
LEFT JOIN dbo.Articulo a ON a.ProductID = sd.ProductID
WHERE sh.SalesDateTime >= @from AND sh.SalesDateTime < @to AND ISNULL(sh.Status,0) <> 9
GROUP BY sd.ProductID ORDER BY Amount DESC", conn);
        AddRange(cmd, from, to);
        cmd.Parameters.AddWithValue("@take", take);
        return await ReadList(cmd, rd => new { productId = Int(rd, "ProductID"), productName = Str(rd, "ProductName"), qty = Dec(rd, "Qty"), amount = Dec(rd, "Amount"), hasImage = Int(rd, "HasImage") == 1 });
    }

    /// <summary>
    /// Tries the candidate table/column pairs in order and returns the first non-empty image. Each
    /// candidate costs up to three metadata queries before its SELECT. The names come only from
    /// this fixed array and are bracketed into the SQL text, while productId is passed as a
    /// parameter.
    /// </summary>
    public async Task<byte[]?> GetProductImageAsync(int productId)
    {
        using var conn = Open();

        var sources = new (string Table, string Column)[]
        {
            ("Articulo", "Image"),
            ("Articulo", "ProductImage"),
            ("Articulo", "Picture"),
            ("Articulo", "Photo"),
            ("Articulo", "Imagen"),
            ("Articulo", "Img"),
            ("ArticuloImage", "Image"),
            ("ArticuloImage", "ImageData"),
            ("ArticuloImage", "ProductImage"),
            ("ArticuloImage", "Picture"),
            ("ArticuloImages", "Image"),
            ("ArticuloImages", "ImageData"),
            ("ProductImage", "Image"),
            ("ProductImages", "Image")
        };

        foreach (var src in sources)
        {
            if (!await HasTableAsync(conn, src.Table)) continue;
            if (!await HasColumnAsync(conn, src.Table, src.Column)) continue;

            // Articulo is queried by ProductID without a probe. Any other table is skipped unless
            // it has a ProductID column.
            if (!src.Table.Equals("Articulo", StringComparison.OrdinalIgnoreCase) && !await HasColumnAsync(conn, src.Table, "ProductID"))
                continue;

            var sql = src.Table.Equals("Articulo", StringComparison.OrdinalIgnoreCase)
                ? $"SELECT TOP 1 [{src.Column}] FROM dbo.[{src.Table}] WHERE ProductID=@id"
                : $"SELECT TOP 1 [{src.Column}] FROM dbo.[{src.Table}] WHERE ProductID=@id ORDER BY ProductID";

            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", productId);

            // ExecuteScalarAsync gives the first column of the first row, or null when no row
            // matches. Empty results fall through to the next candidate.
            var bytes = CoerceImageBytes(await cmd.ExecuteScalarAsync());
            if (bytes is not null && bytes.Length > 0) return bytes;
        }

        return null;
    }

    /// <summary>
    /// Turns a stored image into bytes. A non-empty byte array is returned as is. Any other value
    /// is converted to text and decoded as base64, after stripping a data-URI header, so
    /// "data:image/png;base64,QUJD" decodes only "QUJD". Null, DBNull, empty values and invalid
    /// base64 all return null.
    /// </summary>
    private static byte[]? CoerceImageBytes(object? obj)
    {
        if (obj is null || obj == DBNull.Value) return null;

        if (obj is byte[] b)
        {
            return b.Length == 0 ? null : b;
        }

        var s = Convert.ToString(obj)?.Trim();
        if (string.IsNullOrWhiteSpace(s)) return null;

        // The comma must lie past position 0 for the prefix to be stripped. Text without the
        // data:image prefix is decoded whole.
        var comma = s.IndexOf(',');
        if (s.StartsWith("data:image", StringComparison.OrdinalIgnoreCase) && comma > 0)
            s = s[(comma + 1)..];

        try { return Convert.FromBase64String(s); }
        catch { return null; }
    }

    /// <summary>
    /// Sums quantity and amount per category name. Lines whose product or category cannot be found
    /// fall into a placeholder group, and categories with the same name are merged.
    /// </summary>
    public async Task<List<object>> GetCategoriesAsync(DateTime from, DateTime to)
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT ISNULL(ac.ClaseName, N'Sin categoría') CategoryName, ISNULL(SUM(sd.Qty),0) Qty, ISNULL(SUM(sd.LineTotal),0) Amount
FROM dbo.SalesDetail sd INNER JOIN dbo.SalesHeader sh ON sh.SalesID = sd.SalesID
LEFT JOIN dbo.Articulo a ON a.ProductID = sd.ProductID
LEFT JOIN dbo.Articuloclase ac ON ac.ClaseID = a.CategoryID
WHERE sh.SalesDateTime >= @from AND sh.SalesDateTime < @to AND ISNULL(sh.Status,0) <> 9
GROUP BY ISNULL(ac.ClaseName, N'Sin categoría') ORDER BY Amount DESC", conn);
        AddRange(cmd, from, to);
        return await ReadList(cmd, rd => new { categoryName = Str(rd, "CategoryName"), qty = Dec(rd, "Qty"), amount = Dec(rd, "Amount") });
    }

    /// <summary>
    /// Counts log entries per operation type. Null and empty types are grouped together as
    /// 'UNKNOWN'. The title is the largest non-empty title in the group, falling back to the type
    /// text when none exists.
    /// </summary>
    public async Task<List<object>> GetSensitiveTypesAsync(DateTime from, DateTime to)
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT ISNULL(NULLIF(OperationType,N''), N'UNKNOWN') AS OperationType,
       ISNULL(MAX(NULLIF(OperationTitle,N'')), ISNULL(NULLIF(OperationType,N''), N'UNKNOWN')) AS OperationTitle,
       COUNT(1) AS CountValue
FROM dbo.SensitiveOperationLog
WHERE CreateTime >= @from AND CreateTime < @to
GROUP BY ISNULL(NULLIF(OperationType,N''), N'UNKNOWN')
ORDER BY CountValue DESC, OperationType", conn);

        AddRange(cmd, from, to);
        return await ReadList(cmd, rd => new
        {
            operationType = Str(rd, "OperationType"),
            operationTitle = Str(rd, "OperationTitle"),
            countValue = Int(rd, "CountValue")
        });
    }

    /// <summary>
    /// Lists log entries newest first, using LogID to break ties. take is clamped to 1–2000, so 0
    /// becomes 1 and 5000 becomes 2000, and then placed in the SQL as a literal int. The type
    /// filter is added only for non-blank input, and its parameter is added under the same
    /// condition.
    /// </summary>
    public async Task<List<object>> GetSensitiveAsync(DateTime from, DateTime to, string type, int take)
    {
        using var conn = Open();
        take = Math.Clamp(take, 1, 2000);
        var where = string.IsNullOrWhiteSpace(type) ? "" : " AND ISNULL(OperationType,N'') = @type";

        using var cmd = new SqlCommand($@"
SELECT TOP ({take})
       LogID,
       ISNULL(OperationType,N'') AS OperationType,
       ISNULL(OperationTitle,N'') AS OperationTitle,
       UserID,
       ISNULL(UserName,N'') AS UserName,
       ISNULL(PcName,N'') AS PcName,
       ISNULL(DeviceID,N'') AS DeviceID,
       ClientID,
       ISNULL(ClientName,N'') AS ClientName,
       SalesID,
       ISNULL(SalesNo,N'') AS SalesNo,
       HoldID,
       ISNULL(HoldNo,N'') AS HoldNo,
       ProductID,
       ISNULL(Barcode,N'') AS Barcode,
       ISNULL(UserCode,N'') AS UserCode,
       ISNULL(ProductName,N'') AS ProductName,
       Qty,
       ISNULL(OldValue,N'') AS OldValue,
       ISNULL(NewValue,N'') AS NewValue,
       AmountBefore,
       AmountAfter,
       DifferenceAmount,
       CartTotal,
       ISNULL(Remark,N'') AS Remark,
       ISNULL(DetailJson,N'') AS DetailJson,
       CreateTime
FROM dbo.SensitiveOperationLog
WHERE CreateTime >= @from AND CreateTime < @to{where}
ORDER BY CreateTime DESC, LogID DESC", conn);

        AddRange(cmd, from, to);
        if (!string.IsNullOrWhiteSpace(type)) cmd.Parameters.AddWithValue("@type", type);

        // IntN and DecN keep NULL as null, so a missing sale or product ID stays distinct from 0.
        return await ReadList(cmd, rd => new
        {
            logId = Int(rd, "LogID"),
            operationType = Str(rd, "OperationType"),
            operationTitle = Str(rd, "OperationTitle"),
            userId = IntN(rd, "UserID"),
            userName = Str(rd, "UserName"),
            pcName = Str(rd, "PcName"),
            deviceId = Str(rd, "DeviceID"),
            clientId = IntN(rd, "ClientID"),
            clientName = Str(rd, "ClientName"),
            salesId = IntN(rd, "SalesID"),
            salesNo = Str(rd, "SalesNo"),
            holdId = IntN(rd, "HoldID"),
            holdNo = Str(rd, "HoldNo"),
            productId = IntN(rd, "ProductID"),
            barcode = Str(rd, "Barcode"),
            usercode = Str(rd, "UserCode"),
            productName = Str(rd, "ProductName"),
            qty = DecN(rd, "Qty"),
            oldValue = Str(rd, "OldValue"),
            newValue = Str(rd, "NewValue"),
            amountBefore = DecN(rd, "AmountBefore"),
            amountAfter = DecN(rd, "AmountAfter"),
            differenceAmount = DecN(rd, "DifferenceAmount"),
            cartTotal = DecN(rd, "CartTotal"),
            remark = Str(rd, "Remark"),
            detailJson = Str(rd, "DetailJson"),
            createTime = Date(rd, "CreateTime")
        });
    }

    /// <summary>
    /// Searches products with optional filters. take is clamped to 1–2000. A category or supplier
    /// ID that fails to parse, or is ≤ 0, drops that filter. The tax rate accepts a comma decimal:
    /// "21,5" becomes "21.5" and then 21.5. stockMode values other than the four known codes,
    /// including null, add no stock condition.
    /// </summary>
    public async Task<List<object>> GetInventoryAsync(string q, string? categoryIdText, string? supplierIdText, string? taxRateText, string stockMode, int take)
    {
        using var conn = Open();
        take = Math.Clamp(take, 1, 2000);

        int? categoryId = int.TryParse(categoryIdText, out var cid) && cid > 0 ? cid : null;
        int? supplierId = int.TryParse(supplierIdText, out var sid) && sid > 0 ? sid : null;
        decimal? taxRate = decimal.TryParse((taxRateText ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var tx) ? tx : null;

        // Starting with 1=1 lets each optional condition be appended with a leading AND. Every
        // @parameter appended here is added further down under the same test, so the two lists
        // must stay paired.
        var where = new StringBuilder("WHERE 1=1");
        if (!string.IsNullOrWhiteSpace(q)) where.Append(" AND (ISNULL(a.ProductName,N'') LIKE @like OR ISNULL(a.UserCode,N'') LIKE @like)");
        if (categoryId.HasValue) where.Append(" AND a.CategoryID = @categoryId");
        // A NULL SupplierID compares as 0, but only IDs > 0 reach this filter, so products without
        // a supplier never match it.
        if (supplierId.HasValue) where.Append(" AND ISNULL(a.SupplierID,0) = @supplierId");
        if (taxRate.HasValue) where.Append(" AND ISNULL(a.Tax,0) = @taxRate");
        where.Append((stockMode ?? "all") switch
        {
            "ge0" => " AND ISNULL(i.UnitsInStock,0) >= 0",
            "eq0" => " AND ISNULL(i.UnitsInStock,0) = 0",
            "lt0" => " AND ISNULL(i.UnitsInStock,0) < 0",
            "gt0" => " AND ISNULL(i.UnitsInStock,0) > 0",
            _ => ""
        });

        using var cmd = new SqlCommand($@"
SELECT TOP ({take})
       a.ProductID,
       ISNULL(a.UserCode,N'') AS UserCode,
       CAST(N'' AS NVARCHAR(50)) AS BarCode,
       ISNULL(a.ProductName,N'') AS ProductName,
       ISNULL(ac.ClaseName,N'') AS CategoryName,
       ISNULL(s.SupplierName,N'') AS SupplierName,
       ISNULL(a.Tax,0) AS TaxRate,
       ISNULL(i.UnitsInStock,0) AS UnitsInStock,
       ISNULL(a.UnitPrice,0) AS UnitPrice,
       ISNULL(a.PricePurchase,0) AS PricePurchase
FROM dbo.Articulo a
LEFT JOIN dbo.Inventario i ON i.ProductID = a.ProductID
LEFT JOIN dbo.Articuloclase ac ON ac.ClaseID = a.CategoryID
LEFT JOIN dbo.Suppliers s ON s.SupplierID = a.SupplierID
{where}
ORDER BY ISNULL(ac.Orden,0), ISNULL(ac.ClaseName,N''), ISNULL(a.ProductName,N'')", conn);

        // The search text is wrapped in % on both sides, so "ab" matches any name or code
        // containing "ab". % or _ typed by the user act as wildcards.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@like", "%" + q + "%");
        if (categoryId.HasValue) cmd.Parameters.AddWithValue("@categoryId", categoryId.Value);
        if (supplierId.HasValue) cmd.Parameters.AddWithValue("@supplierId", supplierId.Value);
        if (taxRate.HasValue) cmd.Parameters.AddWithValue("@taxRate", taxRate.Value);

        return await ReadList(cmd, rd => new
        {
            productId   = Int(rd, "ProductID"),
            usercode    = Str(rd, "UserCode"),
            barcode     = Str(rd, "BarCode"),
            productName = Str(rd, "ProductName"),
            categoryName= Str(rd, "CategoryName"),
            supplierName= Str(rd, "SupplierName"),
            taxRate     = Dec(rd, "TaxRate"),
            unitsInStock= Dec(rd, "UnitsInStock"),
            unitPrice   = Dec(rd, "UnitPrice"),
            pricePurchase = Dec(rd, "PricePurchase")
        });
    }

    /// <summary>
    /// Lists category choices. A NULL Activo counts as active, and the list is ordered by Orden and
    /// then name.
    /// </summary>
    public async Task<List<object>> GetInventoryCategoriesAsync()
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT ClaseID, ClaseName
FROM dbo.Articuloclase
WHERE ISNULL(Activo,1) = 1
ORDER BY ISNULL(Orden,0), ClaseName", conn);
        return await ReadList(cmd, rd => new { classId = Int(rd, "ClaseID"), className = Str(rd, "ClaseName") });
    }

    /// <summary>
    /// Lists supplier choices. A NULL IsActive counts as active.
    /// </summary>
    public async Task<List<object>> GetInventorySuppliersAsync()
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT SupplierID, SupplierName
FROM dbo.Suppliers
WHERE ISNULL(IsActive,1) = 1
ORDER BY SupplierName", conn);
        return await ReadList(cmd, rd => new { supplierId = Int(rd, "SupplierID"), supplierName = Str(rd, "SupplierName") });
    }

    /// <summary>
    /// Returns each distinct product tax rate, with NULL folded into 0.
    /// </summary>
    public async Task<List<object>> GetInventoryTaxesAsync()
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT DISTINCT ISNULL(Tax,0) AS TaxRate
FROM dbo.Articulo
ORDER BY ISNULL(Tax,0)", conn);
        return await ReadList(cmd, rd => new { taxRate = Dec(rd, "TaxRate") });
    }
    public async Task<List<object>> GetVipAsync(string q, int take)
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT TOP (@take) ClientID, NombreES, Telefono, Email, TarjetaSocioID, Descuento, Puntos, Balance, UpdateTime
FROM dbo.Clients
WHERE IsActive=1 AND (SerSocio=1 OR ISNULL(Balance,0)<>0 OR ISNULL(Puntos,0)<>0 OR ISNULL(TarjetaSocioID,'')<>'')
  AND (@q='' OR NombreES LIKE @like OR Telefono LIKE @like OR Email LIKE @like OR TarjetaSocioID LIKE @like)
ORDER BY NombreES", conn);
        cmd.Parameters.AddWithValue("@take", take); cmd.Parameters.AddWithValue("@q", q); cmd.Parameters.AddWithValue("@like", "%" + q + "%");
        return await ReadList(cmd, ClientMap);
    }

    /// <summary>
    /// Same as GetVipAsync without the membership condition, so it covers every active client.
    /// </summary>
    public async Task<List<object>> GetClientsAsync(string q, int take)
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT TOP (@take) ClientID, NombreES, Telefono, Email, TarjetaSocioID, Descuento, Puntos, Balance, UpdateTime
FROM dbo.Clients
WHERE IsActive=1 AND (@q='' OR NombreES LIKE @like OR Telefono LIKE @like OR Email LIKE @like OR TarjetaSocioID LIKE @like)
ORDER BY NombreES", conn);
        cmd.Parameters.AddWithValue("@take", take); cmd.Parameters.AddWithValue("@q", q); cmd.Parameters.AddWithValue("@like", "%" + q + "%");
        return await ReadList(cmd, ClientMap);
    }

    /// <summary>
    /// Shared by both client queries so that their rows have the same property names and types.
    /// </summary>
    private static object ClientMap(SqlDataReader rd) => new { clientId = Int(rd, "ClientID"), nameEs = Str(rd, "NombreES"), phone = Str(rd, "Telefono"), email = Str(rd, "Email"), cardId = Str(rd, "TarjetaSocioID"), discount = Dec(rd, "Descuento"), points = Dec(rd, "Puntos"), balance = Dec(rd, "Balance"), updateTime = Date(rd, "UpdateTime") };

    /// <summary>
    /// Lists every user, inactive ones included, with active users first. kind is a constant tag on
    /// each row.
    /// </summary>
    public async Task<List<object>> GetStaffAsync()
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT UserID,
       ISNULL(LoginName,N'') AS LoginName,
       ISNULL(FullName,N'') AS FullName,
       ISNULL([Role],N'') AS [Role],
       ISNULL(Phone,N'') AS Phone,
       ISNULL(Email,N'') AS Email,
       IsActive
FROM dbo.Users
ORDER BY IsActive DESC, FullName, LoginName", conn);

        return await ReadList(cmd, rd => new
        {
            kind = "users",
            userId = Int(rd, "UserID"),
            loginName = Str(rd, "LoginName"),
            fullName = Str(rd, "FullName"),
            role = Str(rd, "Role"),
            phone = Str(rd, "Phone"),
            email = Str(rd, "Email"),
            isActive = Bool(rd, "IsActive")
        });
    }

    /// <summary>
    /// Combines the first ShopInfo row and settings row 1. Either part is null when its table has
    /// no matching row.
    /// </summary>
    public async Task<object> GetSystemAsync()
    {
        using var conn = Open();
        var shop = await ReadList(new SqlCommand(@"SELECT TOP 1 StoreName, CIF, Address, City, Province, Phone, Email, ShopUUID, FiscalMode, SalesDocType, TaxName, ReceiptLanguage FROM dbo.ShopInfo ORDER BY ShopID", conn), rd => new { storeName = Str(rd, "StoreName"), cif = Str(rd, "CIF"), address = Str(rd, "Address"), city = Str(rd, "City"), province = Str(rd, "Province"), phone = Str(rd, "Phone"), email = Str(rd, "Email"), shopUuid = Str(rd, "ShopUUID"), fiscalMode = Int(rd, "FiscalMode"), salesDocType = Int(rd, "SalesDocType"), taxName = Str(rd, "TaxName"), receiptLanguage = Str(rd, "ReceiptLanguage") });
        var setting = await ReadList(new SqlCommand(@"SELECT TOP 1 Enabled, ShopUUID, ReportPort, LastStartTime, LastStatus, LastMessage, UpdateTime FROM dbo.RemoteReportSetting WHERE ID=1", conn), rd => new { enabled = Bool(rd, "Enabled"), shopUuid = Str(rd, "ShopUUID"), reportPort = Int(rd, "ReportPort"), lastStartTime = Date(rd, "LastStartTime"), lastStatus = Str(rd, "LastStatus"), lastMessage = Str(rd, "LastMessage"), updateTime = Date(rd, "UpdateTime") });
        return new { shop = shop.FirstOrDefault(), remoteReport = setting.FirstOrDefault() };
    }
    /// <summary>
    /// Groups non-excluded sales by POSName when that column exists. Blank or NULL names, or every
    /// sale when the column is missing, fall into a single placeholder device. The same expression
    /// feeds both SELECT and GROUP BY.
    /// </summary>
    public async Task<List<object>> GetDevicesAsync(DateTime from, DateTime to)
    {
        using var conn = Open();
        var hasPos = await HasColumnAsync(conn, "SalesHeader", "POSName");
        var selectPos = hasPos ? "ISNULL(NULLIF(POSName,N''), N'Sin equipo')" : "N'Sin equipo'";
        using var cmd = new SqlCommand($@"
SELECT {selectPos} DeviceName, COUNT(*) Tickets, ISNULL(SUM(GrandTotal),0) Total
FROM dbo.SalesHeader
WHERE SalesDateTime>=@from AND SalesDateTime<@to AND ISNULL(Status,0)<>9
GROUP BY {selectPos}
ORDER BY Total DESC", conn);
        AddRange(cmd, from, to);
        return await ReadList(cmd, rd => new { deviceName = Str(rd, "DeviceName"), tickets = Int(rd, "Tickets"), total = Dec(rd, "Total") });
    }

    /// <summary>
    /// The summary is computed first by GetDevicesAsync on its own connection, so it is returned
    /// even when SalesPayment is missing and details come back empty. The column probe runs again
    /// here because the detail SQL needs the sh.-qualified form of the expression.
    /// </summary>
    public async Task<object> GetDevicesReportAsync(DateTime from, DateTime to)
    {
        var summary = await GetDevicesAsync(from, to);

        using var conn = Open();
        var hasPos = await HasColumnAsync(conn, "SalesHeader", "POSName");
        var deviceExpr = hasPos ? "ISNULL(NULLIF(sh.POSName,N''), N'Sin equipo')" : "N'Sin equipo'";

        if (!await HasTableAsync(conn, "SalesPayment"))
            return new { summary, details = new List<object>() };

        // Payments are LEFT JOINed, so a sale without payments still appears under the placeholder
        // method label with amount 0. Tickets counts distinct sales per device/user/method group,
        // so a sale paid two ways counts in both groups.
        var details = await ReadList(SqlCommandExt.WithRange(new SqlCommand($@"
SELECT {deviceExpr} DeviceName,
       ISNULL(NULLIF(u.FullName,N''), ISNULL(NULLIF(u.LoginName,N''), N'Sin empleado')) UserName,
       CASE WHEN sp.PayMethodID = 1 THEN N'Efectivo' WHEN sp.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName,N'Sin método')) END MethodName,
       COUNT(DISTINCT sh.SalesID) Tickets, ISNULL(SUM(ISNULL(sp.Amount,0) - ISNULL(sp.[Change],0)),0) Amount
FROM dbo.SalesHeader sh
LEFT JOIN dbo.Users u ON u.UserID = sh.UserID
LEFT JOIN dbo.SalesPayment sp ON sp.SalesID = sh.SalesID
LEFT JOIN dbo.PayMethod pm ON pm.PayMethodID = sp.PayMethodID
WHERE sh.SalesDateTime>=@from AND sh.SalesDateTime<@to AND ISNULL(sh.Status,0)<>9
GROUP BY {deviceExpr}, ISNULL(NULLIF(u.FullName,N''), ISNULL(NULLIF(u.LoginName,N''), N'Sin empleado')), CASE WHEN sp.PayMethodID = 1 THEN N'Efectivo' WHEN sp.PayMethodID = 2 THEN N'Visa' ELSE ISNULL(NULLIF(pm.MethodCode,N''), ISNULL(pm.MethodName,N'Sin método')) END
ORDER BY DeviceName, UserName, MethodName", conn), from, to), rd => new
{
    deviceName = Str(rd, "DeviceName"),
    userName = Str(rd, "UserName"),
    methodName = Str(rd, "MethodName"),
    tickets = Int(rd, "Tickets"),
    amount = Dec(rd, "Amount")
});

        return new { summary, details };
    }

    /// <summary>
    /// Gives two views of the same sales. users groups by FullName, so users with a NULL name or no
    /// user record merge under "". hours groups by hour 0–23 of SalesDateTime, and only hours that
    /// have sales appear.
    /// </summary>
    public async Task<object> GetAnalysisAsync(DateTime from, DateTime to)
    {
        using var conn = Open();
        var users = await ReadList(SqlCommandExt.WithRange(new SqlCommand(@"
SELECT ISNULL(u.FullName,'') UserName, COUNT(*) Tickets, ISNULL(SUM(sh.GrandTotal),0) Total, ISNULL(SUM(sh.DiscountAmount),0) Discount
FROM dbo.SalesHeader sh LEFT JOIN dbo.Users u ON u.UserID=sh.UserID
WHERE sh.SalesDateTime>=@from AND sh.SalesDateTime<@to AND ISNULL(sh.Status,0)<>9
GROUP BY ISNULL(u.FullName,'') ORDER BY Total DESC", conn), from, to),
            rd => new { userName = Str(rd, "UserName"), tickets = Int(rd, "Tickets"), total = Dec(rd, "Total"), discount = Dec(rd, "Discount") });
        var hours = await ReadList(SqlCommandExt.WithRange(new SqlCommand(@"
SELECT DATEPART(hour, SalesDateTime) SaleHour, COUNT(*) Tickets, ISNULL(SUM(GrandTotal),0) Total
FROM dbo.SalesHeader
WHERE SalesDateTime>=@from AND SalesDateTime<@to AND ISNULL(Status,0)<>9
GROUP BY DATEPART(hour, SalesDateTime) ORDER BY SaleHour", conn), from, to), rd => new { saleHour = Int(rd, "SaleHour"), tickets = Int(rd, "Tickets"), total = Dec(rd, "Total") });
        return new { users, hours };
    }

    /// <summary>
    /// Lists every supplier with its product count and summed stock. LEFT JOINs keep suppliers
    /// without products, which get count 0 and stock 0. A NULL IsActive becomes 0 and so reads as
    /// false here.
    /// </summary>
    public async Task<List<object>> GetSuppliersAsync()
    {
        using var conn = Open();
        using var cmd = new SqlCommand(@"
SELECT s.SupplierID,
       ISNULL(s.SupplierName,N'') AS SupplierName,
       ISNULL(s.ContactName,N'') AS ContactName,
       ISNULL(s.Phone,N'') AS Phone,
       ISNULL(s.Email,N'') AS Email,
       ISNULL(s.IsActive,0) AS IsActive,
       COUNT(a.ProductID) AS ProductCount,
       ISNULL(SUM(ISNULL(i.UnitsInStock,0)),0) AS UnitsInStock
FROM dbo.Suppliers s
LEFT JOIN dbo.Articulo a ON a.SupplierID = s.SupplierID
LEFT JOIN dbo.Inventario i ON i.ProductID = a.ProductID
GROUP BY s.SupplierID, s.SupplierName, s.ContactName, s.Phone, s.Email, s.IsActive
ORDER BY s.SupplierName", conn);

        return await ReadList(cmd, rd => new
        {
            supplierId = Int(rd, "SupplierID"),
            supplierName = Str(rd, "SupplierName"),
            contactName = Str(rd, "ContactName"),
            phone = Str(rd, "Phone"),
            email = Str(rd, "Email"),
            isActive = Bool(rd, "IsActive"),
            productCount = Int(rd, "ProductCount"),
            unitsInStock = Dec(rd, "UnitsInStock")
        });
    }

    /// <summary>
    /// Sales per product for one supplier in the range. take is clamped to 1–1000. Because
    /// SupplierID is compared through ISNULL(...,0), a supplierId of 0 selects products that have
    /// no supplier. The INNER JOIN to Articulo drops lines whose product row no longer exists.
    /// </summary>
    public async Task<List<object>> GetSupplierProductSalesAsync(int supplierId, DateTime from, DateTime to, int take)
    {
        using var conn = Open();
        take = Math.Clamp(take, 1, 1000);
        using var cmd = new SqlCommand($@"
SELECT TOP ({take})
       a.ProductID,
       CAST(N'' AS NVARCHAR(50)) AS BarCode,
       ISNULL(a.UserCode,N'') AS UserCode,
       ISNULL(a.ProductName,N'') AS ProductName,
       ISNULL(c.ClaseName,N'') AS CategoryName,
       ISNULL(SUM(sd.Qty),0) AS Qty,
       COUNT(DISTINCT sh.SalesID) AS Tickets,
       ISNULL(SUM(sd.LineTotal),0) AS Amount
FROM dbo.SalesDetail sd
INNER JOIN dbo.SalesHeader sh ON sh.SalesID = sd.SalesID
INNER JOIN dbo.Articulo a ON a.ProductID = sd.ProductID
LEFT JOIN dbo.Articuloclase c ON c.ClaseID = a.CategoryID
WHERE sh.SalesDateTime >= @from AND sh.SalesDateTime < @to
  AND ISNULL(sh.Status,0) <> 9
  AND ISNULL(a.SupplierID,0) = @supplierId
GROUP BY a.ProductID, a.UserCode, a.ProductName, c.ClaseName
ORDER BY Qty DESC, Amount DESC, ProductName", conn);
        AddRange(cmd, from, to);
        cmd.Parameters.AddWithValue("@supplierId", supplierId);

        return await ReadList(cmd, rd => new
        {
            productId = Int(rd, "ProductID"),
            barcode = Str(rd, "BarCode"),
            usercode = Str(rd, "UserCode"),
            productName = Str(rd, "ProductName"),
            categoryName = Str(rd, "CategoryName"),
            qty = Dec(rd, "Qty"),
            tickets = Int(rd, "Tickets"),
            amount = Dec(rd, "Amount")
        });
    }

    /// <summary>
    /// Returns null when no stock-in header has this ID. Otherwise it returns the header and its
    /// lines in DetailID order.
    /// </summary>
    public async Task<object?> GetPurchaseAsync(int stockInId)
    {
        using var conn = Open();
        using var cmdHeader = new SqlCommand(@"
SELECT TOP 1
       h.StockInID,
       ISNULL(h.DocNo,'') AS DocNo,
       h.CreateTime,
       h.UpdateTime,
       ISNULL(h.TotalAmount,0) AS TotalAmount,
       ISNULL(h.TotalQty,0) AS TotalQty,
       ISNULL(h.DocumentType,N'') AS DocumentType,
       ISNULL(h.PaymentStatus,N'') AS PaymentStatus,
       ISNULL(h.PaymentMethod,N'') AS PaymentMethod,
       ISNULL(h.Remark,N'') AS Remark,
       ISNULL(h.CreatedBy,N'') AS CreatedBy,
       ISNULL(s.SupplierName,N'') AS SupplierName
FROM dbo.StockInHeader h
LEFT JOIN dbo.Suppliers s ON s.SupplierID = h.SupplierID
WHERE h.StockInID = @id", conn);
        cmdHeader.Parameters.AddWithValue("@id", stockInId);

        var headers = await ReadList(cmdHeader, rd => new
        {
            stockInId = Int(rd, "StockInID"),
            docNo = Str(rd, "DocNo"),
            createTime = Date(rd, "CreateTime"),
            updateTime = Date(rd, "UpdateTime"),
            totalAmount = Dec(rd, "TotalAmount"),
            totalQty = Dec(rd, "TotalQty"),
            documentType = Str(rd, "DocumentType"),
            paymentStatus = Str(rd, "PaymentStatus"),
            paymentMethod = Str(rd, "PaymentMethod"),
            remark = Str(rd, "Remark"),
            createdBy = Str(rd, "CreatedBy"),
            supplierName = Str(rd, "SupplierName")
        });

        var header = headers.FirstOrDefault();
        if (header is null) return null;

        // RealQuantity falls back to Quantity. Amount falls back to Quantity × PricePurchase, so 3
        // × 2.50 gives 7.50 when Amount is NULL.
        using var cmdDetails = new SqlCommand(@"
SELECT d.DetailID,
       CAST(N'' AS NVARCHAR(50)) AS BarCode,
       ISNULL(a.UserCode,N'') AS UserCode,
       ISNULL(a.ProductName, ISNULL(a.UserCode,N'')) AS ProductName,
       ISNULL(d.Quantity,0) AS Quantity,
       ISNULL(d.RealQuantity, d.Quantity) AS RealQuantity,
       ISNULL(d.PricePurchase,0) AS PricePurchase,
       ISNULL(d.Amount, ISNULL(d.Quantity,0) * ISNULL(d.PricePurchase,0)) AS Amount,
       d.CreateTime
FROM dbo.StockInDetail d
LEFT JOIN dbo.Articulo a ON a.ProductID = d.ProductID
WHERE d.StockInID = @id
ORDER BY d.DetailID", conn);
        cmdDetails.Parameters.AddWithValue("@id", stockInId);

        var details = await ReadList(cmdDetails, rd => new
        {
            detailId = Int(rd, "DetailID"),
            barcode = Str(rd, "BarCode"),
            usercode = Str(rd, "UserCode"),
            productName = Str(rd, "ProductName"),
            quantity = Dec(rd, "Quantity"),
            realQuantity = Dec(rd, "RealQuantity"),
            pricePurchase = Dec(rd, "PricePurchase"),
            amount = Dec(rd, "Amount"),
            createTime = Date(rd, "CreateTime")
        });

        return new { header, details };
    }

    /// <summary>
    /// Builds three views of stock-in documents whose CreateTime falls in [from, to). headers is
    /// limited by take (clamped to 1–2000). The supplier totals cover every document in the range.
    /// The product list is capped at the top 100 by amount, whatever take is.
    /// </summary>
    public async Task<object> GetPurchasesAsync(DateTime from, DateTime to, int take)
    {
        using var conn = Open();
        take = Math.Clamp(take, 1, 2000);

        using var cmdHeaders = new SqlCommand($@"
SELECT TOP ({take})
       h.StockInID,
       ISNULL(h.DocNo,'') AS DocNo,
       h.CreateTime,
       h.UpdateTime,
       ISNULL(h.TotalAmount,0) AS TotalAmount,
       ISNULL(h.TotalQty,0) AS TotalQty,
       ISNULL(h.DocumentType,N'') AS DocumentType,
       ISNULL(h.PaymentStatus,N'') AS PaymentStatus,
       ISNULL(h.CreatedBy,N'') AS CreatedBy,
       ISNULL(s.SupplierName,N'') AS SupplierName
FROM dbo.StockInHeader h
LEFT JOIN dbo.Suppliers s ON s.SupplierID = h.SupplierID
WHERE h.CreateTime >= @from AND h.CreateTime < @to
ORDER BY h.CreateTime DESC, h.StockInID DESC", conn);
        AddRange(cmdHeaders, from, to);

        var headers = await ReadList(cmdHeaders, rd => new
        {
            stockInId = Int(rd, "StockInID"),
            docNo = Str(rd, "DocNo"),
            createTime = Date(rd, "CreateTime"),
            totalAmount = Dec(rd, "TotalAmount"),
            totalQty = Dec(rd, "TotalQty"),
            documentType = Str(rd, "DocumentType"),
            paymentStatus = Str(rd, "PaymentStatus"),
            createdBy = Str(rd, "CreatedBy"),
            supplierName = Str(rd, "SupplierName")
        });

        using var cmdSuppliers = new SqlCommand(@"
SELECT ISNULL(s.SupplierName,N'Sin proveedor') AS SupplierName,
       COUNT(DISTINCT h.StockInID) AS DocCount,
       ISNULL(SUM(ISNULL(h.TotalQty,0)),0) AS TotalQty,
       ISNULL(SUM(ISNULL(h.TotalAmount,0)),0) AS TotalAmount
FROM dbo.StockInHeader h
LEFT JOIN dbo.Suppliers s ON s.SupplierID = h.SupplierID
WHERE h.CreateTime >= @from AND h.CreateTime < @to
GROUP BY ISNULL(s.SupplierName,N'Sin proveedor')
ORDER BY TotalAmount DESC", conn);
        AddRange(cmdSuppliers, from, to);

        var suppliers = await ReadList(cmdSuppliers, rd => new
        {
            supplierName = Str(rd, "SupplierName"),
            docCount = Int(rd, "DocCount"),
            totalQty = Dec(rd, "TotalQty"),
            totalAmount = Dec(rd, "TotalAmount")
        });

        // Quantity prefers RealQuantity and uses Quantity only when it is NULL. SUM skips lines
        // where both are NULL, and the ISNULL around it turns an empty group into 0.
        using var cmdProducts = new SqlCommand(@"
SELECT TOP 100
       ISNULL(s.SupplierName,N'Sin proveedor') AS SupplierName,
       ISNULL(a.ProductName, ISNULL(a.UserCode,N'')) AS ProductName,
       ISNULL(SUM(CASE WHEN d.RealQuantity IS NULL THEN d.Quantity ELSE d.RealQuantity END),0) AS Qty,
       ISNULL(SUM(ISNULL(d.Amount, ISNULL(d.Quantity,0) * ISNULL(d.PricePurchase,0))),0) AS Amount
FROM dbo.StockInDetail d
INNER JOIN dbo.StockInHeader h ON h.StockInID = d.StockInID
LEFT JOIN dbo.Suppliers s ON s.SupplierID = h.SupplierID
LEFT JOIN dbo.Articulo a ON a.ProductID = d.ProductID
WHERE h.CreateTime >= @from AND h.CreateTime < @to
GROUP BY ISNULL(s.SupplierName,N'Sin proveedor'), ISNULL(a.ProductName, ISNULL(a.UserCode,N''))
ORDER BY Amount DESC", conn);
        AddRange(cmdProducts, from, to);

        var products = await ReadList(cmdProducts, rd => new
        {
            supplierName = Str(rd, "SupplierName"),
            productName = Str(rd, "ProductName"),
            qty = Dec(rd, "Qty"),
            amount = Dec(rd, "Amount")
        });

        return new { headers, suppliers, products };
    }
    /// <summary>
    /// Maps the export type to one of the list queries, each with its own fixed row limit. A null
    /// type means "sales", and any unrecognized type also exports orders. q is used only for
    /// inventory, vip and clients. The sensitive export passes a blank type, so every operation
    /// type is included.
    /// </summary>
    public async Task<string> ExportHtmlAsync(string type, DateTime from, DateTime to, string q)
    {
        type = (type ?? "sales").ToLowerInvariant();
        string title = "PelvaTro " + type;
        var rows = type switch
        {
            "payments" => await GetPaymentsAsync(from, to),
            "products" => await GetTopProductsAsync(from, to, 500),
            "categories" => await GetCategoriesAsync(from, to),
            "sensitive" => await GetSensitiveAsync(from, to, "", 2000),
            "inventory" => await GetInventoryAsync(q, null, null, null, "all", 2000),
            "vip" => await GetVipAsync(q, 2000),
            "clients" => await GetClientsAsync(q, 2000),
            "devices" => await GetDevicesAsync(from, to),
            _ => await GetOrdersAsync(from, to, 2000)
        };
        return ToExcelHtml(title, rows);
    }

    /// <summary>
    /// Renders the rows as a single HTML table. Headers come from the first row's property names
    /// through reflection, and those same properties are read from every row. This works because
    /// all rows in one list come from the same mapping lambda. An empty list yields a title and an
    /// empty table. Every header and cell is HTML-encoded.
    /// </summary>
    private static string ToExcelHtml(string title, List<object> rows)
    {
        var sb = new StringBuilder();
        sb.Append("<html><head><meta charset='utf-8'></head><body>");
        sb.Append("<h2>").Append(Html(title)).Append("</h2><table border='1'><tbody>");
        if (rows.Count > 0)
        {
            var props = rows[0].GetType().GetProperties();
            sb.Append("<tr>");
            foreach (var p in props) sb.Append("<th>").Append(Html(p.Name)).Append("</th>");
            sb.Append("</tr>");
            foreach (var row in rows)
            {
                sb.Append("<tr>");
                // Convert.ToString formats numbers with the current culture, so the decimal
                // separator in cells depends on the server's settings.
                foreach (var p in props) sb.Append("<td>").Append(Html(Convert.ToString(p.GetValue(row)) ?? "")).Append("</td>");
                sb.Append("</tr>");
            }
        }
        sb.Append("</tbody></table></body></html>");
        return sb.ToString();
    }

    private static void AddRange(SqlCommand cmd, DateTime from, DateTime to)
    {
        cmd.Parameters.AddWithValue("@from", from);
        cmd.Parameters.AddWithValue("@to", to);
    }

        
    /// <summary>
    /// OBJECT_ID with type 'U' finds only user tables in the dbo schema, so a view of the same name
    /// counts as missing.
    /// </summary>
    private static async Task<bool> HasTableAsync(SqlConnection conn, string table)
    {
        using var cmd = new SqlCommand("SELECT OBJECT_ID(@name, 'U')", conn);
        cmd.Parameters.AddWithValue("@name", "dbo." + table);
        var o = await cmd.ExecuteScalarAsync();
        return o != null && o != DBNull.Value;
    }

    /// <summary>
    /// COL_LENGTH is NULL when either the table or the column is missing, so one probe covers both
    /// cases.
    /// </summary>
    private static async Task<bool> HasColumnAsync(SqlConnection conn, string table, string column)
    {
        using var cmd = new SqlCommand("SELECT COL_LENGTH(@table, @column)", conn);
        cmd.Parameters.AddWithValue("@table", "dbo." + table);
        cmd.Parameters.AddWithValue("@column", column);
        var o = await cmd.ExecuteScalarAsync();
        return o != null && o != DBNull.Value;
    }

    /// <summary>
    /// Takes ownership of the command and disposes it together with its reader. The reader is
    /// closed before returning, which lets the caller run the next command on the same connection.
    /// </summary>
    private static async Task<List<object>> ReadList(SqlCommand cmd, Func<SqlDataReader, object> map)
    {
        using (cmd)
        using (var rd = await cmd.ExecuteReaderAsync())
        {
            var list = new List<object>();
            while (await rd.ReadAsync()) list.Add(map(rd));
            return list;
        }
    }

    /// <summary>
    /// The readers look columns up by name, and a name that is not in the result set throws. DBNull
    /// becomes a fixed default: "" for text, 0 for numbers and false for flags. IntN and DecN
    /// return null instead.
    /// </summary>
    private static string Str(IDataRecord r, string name) => r[name] == DBNull.Value ? "" : Convert.ToString(r[name]) ?? "";
    private static int Int(IDataRecord r, string name) => r[name] == DBNull.Value ? 0 : Convert.ToInt32(r[name]);
    private static int? IntN(IDataRecord r, string name) => r[name] == DBNull.Value ? null : Convert.ToInt32(r[name]);
    private static decimal Dec(IDataRecord r, string name) => r[name] == DBNull.Value ? 0 : Convert.ToDecimal(r[name]);
    private static decimal? DecN(IDataRecord r, string name) => r[name] == DBNull.Value ? null : Convert.ToDecimal(r[name]);
    private static bool Bool(IDataRecord r, string name) => r[name] != DBNull.Value && Convert.ToBoolean(r[name]);
    /// <summary>
    /// Formats as a 24-hour timestamp, so an afternoon time at 3:05 appears as 15:05:00. DateOnly
    /// keeps just the yyyy-MM-dd part.
    /// </summary>
    private static string Date(IDataRecord r, string name) => r[name] == DBNull.Value ? "" : Convert.ToDateTime(r[name]).ToString("yyyy-MM-dd HH:mm:ss");
    private static string DateOnly(IDataRecord r, string name) => r[name] == DBNull.Value ? "" : Convert.ToDateTime(r[name]).ToString("yyyy-MM-dd");
    /// <summary>
    /// Replaces &amp; first so that the entities produced by the later replacements are not encoded
    /// a second time. A null input becomes "".
    /// </summary>
    private static string Html(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
