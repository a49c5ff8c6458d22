/*
 * Fluent helpers add named parameters to a SqlCommand and return the same command, so calls can be
 * chained before execution.
 */
using System.Data.SqlClient;

public static class SqlCommandExt
{
    public static SqlCommand WithParam(this SqlCommand cmd, string name, object value)
    { cmd.Parameters.AddWithValue(name, value); return cmd; }

    public static SqlCommand WithRange(this SqlCommand cmd, DateTime from, DateTime to)
    { cmd.Parameters.AddWithValue("@from", from); cmd.Parameters.AddWithValue("@to", to); return cmd; }

    public static SqlCommand WithTake(this SqlCommand cmd, int take)
    { cmd.Parameters.AddWithValue("@take", take); return cmd; }
}
