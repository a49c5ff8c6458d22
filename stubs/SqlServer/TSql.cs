// Part of the SQL Server stand-in (see SqlClient.cs): turns the T-SQL that ReportDb sends into SQLite's SQL at run
// time, and gives SQLite the T-SQL functions that it lacks. ReportDb's SQL text stays as it is.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient;

internal static class TSql
{
    internal static readonly Regex IfBlock = new(@"\bIF\s+(.+?)\s+BEGIN\b(.+?)\bEND\b;?", RegexOptions.Singleline);

    // String literals pass whole; outside them: N'…' prefixes, the dbo. schema, ISNULL, GETDATE() and the type or
    // part name that CONVERT and DATEPART take first (quoted, for the functions below).
    private static readonly Regex Token = new(
        @"'(?:[^']|'')*'|(?<![\w@])N(?=')|\bdbo\.|\bISNULL(?=\s*\()|\bGETDATE\(\)|\b(?:CONVERT|DATEPART)\(\s*\w+(?:\(\d+\))?(?=\s*,)",
        RegexOptions.IgnoreCase);

    private static readonly Regex ObjectId = new(@"\bOBJECT_ID\(\s*([^,()]+?)\s*,\s*'U'\s*\)", RegexOptions.IgnoreCase);
    private static readonly Regex ColLength = new(@"\bCOL_LENGTH\(\s*([^,()]+?)\s*,\s*([^,()]+?)\s*\)", RegexOptions.IgnoreCase);

    // (SELECT '<sep>' + <expr> FROM … FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'): the rows' <sep><expr> joined.
    private static readonly Regex ForXmlPath = new(
        @"\(\s*SELECT\s+('(?:[^']|'')*')\s*\+\s*(.+?)\s+FROM\s+(.+?)\s+FOR\s+XML\s+PATH\(''\),\s*TYPE\)\.value\('\.',\s*'nvarchar\(max\)'\)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    // OUTER APPLY (SELECT <expr> AS <column>) <alias>: SQLite has no APPLY, so <alias>.<column> becomes the subquery.
    private static readonly Regex OuterApply = new(@"\bOUTER\s+APPLY\s*\(\s*SELECT\s+(.+?)\s+AS\s+(\w+)\s*\)\s*(\w+)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    // CAST(<x> AS DECIMAL(p,s)) rounds to s places, and its quotient is not an integer division.
    private static readonly Regex CastDecimal = new(
        @"\bCAST\((?<x>(?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!)))\s+AS\s+DECIMAL\(\s*\d+\s*,\s*(?<s>\d+)\s*\)\)",
        RegexOptions.IgnoreCase);

    private static readonly Regex Top = new(@"\bSELECT\s+TOP\s*(?:\(\s*([@\w]+)\s*\)|(\d+))", RegexOptions.IgnoreCase);

    internal static string Translate(string sql)
    {
        sql = Token.Replace(sql, m => m.Value switch
        {
            ['\'', ..] => m.Value,
            "N" or "n" => "",
            _ when m.Value.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) => "",
            _ when m.Value.StartsWith("ISNULL", StringComparison.OrdinalIgnoreCase) => "IFNULL",
            _ when m.Value.StartsWith("GETDATE", StringComparison.OrdinalIgnoreCase) => "datetime('now','localtime')",
            _ => m.Value[..(m.Value.IndexOf('(') + 1)] + "'" + m.Value[(m.Value.IndexOf('(') + 1)..].Trim() + "'"
        });
        sql = ObjectId.Replace(sql, "(SELECT rootpage FROM sqlite_master WHERE type='table' AND name=replace($1,'dbo.','') COLLATE NOCASE)");
        sql = ColLength.Replace(sql, "(SELECT 1 FROM pragma_table_info(replace($1,'dbo.','')) WHERE name=$2 COLLATE NOCASE)");
        sql = ForXmlPath.Replace(sql, "(SELECT group_concat($1 || $2, '') FROM $3)");
        foreach (Match m in OuterApply.Matches(sql))
            sql = sql.Replace(m.Value, "").Replace(m.Groups[3].Value + "." + m.Groups[2].Value, "(" + m.Groups[1].Value + ")");
        sql = CastDecimal.Replace(sql, "ROUND(CAST(${x} AS REAL), ${s})");
        var top = Top.Match(sql);
        if (top.Success)
            sql = sql[..top.Index] + "SELECT" + sql[(top.Index + top.Length)..].TrimEnd(' ', '\r', '\n', '\t', ';')
                + " LIMIT " + (top.Groups[1].Success ? top.Groups[1].Value : top.Groups[2].Value);
        return sql;
    }

    internal static void AddFunctions(SqliteConnection conn)
    {
        conn.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant());
        conn.CreateFunction("CONVERT", (string type, object? value) => value is null ? null
            : type.Equals("date", StringComparison.OrdinalIgnoreCase) ? Parse(value).ToString("yyyy-MM-dd")
            : type.StartsWith("NVARCHAR(", StringComparison.OrdinalIgnoreCase) ? Truncate(Convert.ToString(value, CultureInfo.InvariantCulture)!, int.Parse(type[9..^1]))
            : throw new NotSupportedException("CONVERT to " + type));
        conn.CreateFunction("DATEPART", (string part, object? value) => value is null ? (int?)null
            : part.Equals("hour", StringComparison.OrdinalIgnoreCase) ? Parse(value).Hour
            : throw new NotSupportedException("DATEPART " + part));
        conn.CreateFunction("DATALENGTH", (object? value) => value switch
        {
            null => (int?)null,
            byte[] bytes => bytes.Length,
            var v => Encoding.Unicode.GetByteCount(Convert.ToString(v, CultureInfo.InvariantCulture)!)
        });
        conn.CreateFunction("STUFF", (string? text, int start, int length, string insert) =>
            text is null || start < 1 || start > text.Length ? null
            : text.Remove(start - 1, Math.Min(length, text.Length - start + 1)).Insert(start - 1, insert));
    }

    private static DateTime Parse(object value) => DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);

    private static string Truncate(string text, int length) => text.Length <= length ? text : text[..length];
}
