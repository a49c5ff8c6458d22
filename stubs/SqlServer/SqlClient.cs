// Stand-in for SQL Server and its client package System.Data.SqlClient, for machines that have no SQL Server.
// Not the real client: only the members that ReportDb and SqlCommandExt call. It hands the work to SQLite through
// Microsoft.Data.Sqlite (connection string "Data Source=<file>"), translating the T-SQL that ReportDb sends (TSql.cs),
// and gives a new database the POS tables of pos-schema.sql. The shop build uses the real package instead.
using System.Collections;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient;

public sealed class SqlConnection : IDisposable
{
    internal readonly SqliteConnection Sqlite;

    public SqlConnection(string connectionString) { Sqlite = new SqliteConnection(connectionString); }

    /// <summary>
    /// Unlike the real SqlConnection, which only opens a session, this one also registers the T-SQL
    /// functions. When the file holds no objects at all, it creates the POS tables from
    /// pos-schema.sql.
    /// </summary>
    public void Open()
    {
        Sqlite.Open();
        TSql.AddFunctions(Sqlite);
        using var cmd = Sqlite.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master";
        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) return;
        using var schema = new StreamReader(typeof(SqlConnection).Assembly.GetManifestResourceStream("pos-schema.sql")!);
        cmd.CommandText = schema.ReadToEnd();
        cmd.ExecuteNonQuery();
    }

    public void Dispose() => Sqlite.Dispose();
}

public sealed class SqlCommand : IDisposable
{
    private readonly string _sql;
    private readonly SqliteCommand _cmd;

    public SqlCommand(string sql, SqlConnection conn) { _sql = sql; _cmd = conn.Sqlite.CreateCommand(); }

    /// <summary>
    /// Returns SQLite's parameter collection rather than the real client's SqlParameterCollection.
    /// </summary>
    public SqliteParameterCollection Parameters => _cmd.Parameters;

    /// <summary>
    /// The real client sends the whole text to the server as one batch. Here the text is cut at
    /// each IF…BEGIN…END block, and the row counts of the pieces are added.
    /// </summary>
    public async Task<int> ExecuteNonQueryAsync()
    {
        // An IF <condition> BEGIN <statement> END block runs its statement when SQLite finds the condition true.
        int done = 0, rows = 0;
        foreach (Text.RegularExpressions.Match m in TSql.IfBlock.Matches(_sql))
        {
            rows += await RunAsync(_sql[done..m.Index]);
            if (Convert.ToInt64(await Prepare("SELECT CASE WHEN " + m.Groups[1].Value + " THEN 1 ELSE 0 END").ExecuteScalarAsync()) == 1)
                rows += await RunAsync(m.Groups[2].Value);
            done = m.Index + m.Length;
        }
        return rows + await RunAsync(_sql[done..]);
    }

    private async Task<int> RunAsync(string sql) => sql.Trim(' ', '\r', '\n', '\t', ';').Length == 0 ? 0 : await Prepare(sql).ExecuteNonQueryAsync();

    public async Task<object?> ExecuteScalarAsync() => await Prepare(_sql).ExecuteScalarAsync();

    public async Task<SqlDataReader> ExecuteReaderAsync() => new SqlDataReader(await Prepare(_sql).ExecuteReaderAsync());

    private SqliteCommand Prepare(string sql)
    {
        _cmd.CommandText = TSql.Translate(sql);
        // SQLite would bind a decimal as text, which never equals a number; dates compare as the stored text.
        foreach (SqliteParameter p in _cmd.Parameters)
            p.Value = p.Value switch { decimal d => (double)d, DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss"), var v => v };
        return _cmd;
    }

    public void Dispose() => _cmd.Dispose();
}

public sealed class SqlDataReader : DbDataReader
{
    private readonly SqliteDataReader _rd;

    internal SqlDataReader(SqliteDataReader rd) { _rd = rd; }

    public override object this[string name] => _rd[name];
    public override object this[int ordinal] => _rd[ordinal];
    public override bool Read() => _rd.Read();
    public override void Close() => _rd.Close();
    public override int Depth => _rd.Depth;
    public override int FieldCount => _rd.FieldCount;
    public override bool HasRows => _rd.HasRows;
    public override bool IsClosed => _rd.IsClosed;
    public override int RecordsAffected => _rd.RecordsAffected;
    public override bool NextResult() => _rd.NextResult();
    public override bool GetBoolean(int ordinal) => _rd.GetBoolean(ordinal);
    public override byte GetByte(int ordinal) => _rd.GetByte(ordinal);
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => _rd.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
    public override char GetChar(int ordinal) => _rd.GetChar(ordinal);
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => _rd.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    public override string GetDataTypeName(int ordinal) => _rd.GetDataTypeName(ordinal);
    public override DateTime GetDateTime(int ordinal) => _rd.GetDateTime(ordinal);
    public override decimal GetDecimal(int ordinal) => _rd.GetDecimal(ordinal);
    public override double GetDouble(int ordinal) => _rd.GetDouble(ordinal);
    public override Type GetFieldType(int ordinal) => _rd.GetFieldType(ordinal);
    public override float GetFloat(int ordinal) => _rd.GetFloat(ordinal);
    public override Guid GetGuid(int ordinal) => _rd.GetGuid(ordinal);
    public override short GetInt16(int ordinal) => _rd.GetInt16(ordinal);
    public override int GetInt32(int ordinal) => _rd.GetInt32(ordinal);
    public override long GetInt64(int ordinal) => _rd.GetInt64(ordinal);
    public override string GetName(int ordinal) => _rd.GetName(ordinal);
    public override int GetOrdinal(string name) => _rd.GetOrdinal(name);
    public override string GetString(int ordinal) => _rd.GetString(ordinal);
    public override object GetValue(int ordinal) => _rd.GetValue(ordinal);
    public override int GetValues(object[] values) => _rd.GetValues(values);
    public override bool IsDBNull(int ordinal) => _rd.IsDBNull(ordinal);
    public override IEnumerator GetEnumerator() => _rd.GetEnumerator();
}
