using System;

using SysSql = System.Data.SqlClient; // ← 必要なときだけ

/// <summary>
/// Fluent helpers that add parameters to a command and return the same command, so report queries
/// chain values instead of splicing them into SQL.
/// </summary>
public static class SqlCommandExt
{
    public static SysSql.SqlCommand WithParam(this SysSql.SqlCommand cmd, string name, object value)
    { cmd.Parameters.AddWithValue(name, value); return cmd; }

    public static SysSql.SqlCommand WithRange(this SysSql.SqlCommand cmd, DateTime from, DateTime to)
    { cmd.Parameters.AddWithValue("@from", from); cmd.Parameters.AddWithValue("@to", to); return cmd; }

    public static SysSql.SqlCommand WithTake(this SysSql.SqlCommand cmd, int take)
    { cmd.Parameters.AddWithValue("@take", take); return cmd; }
}
