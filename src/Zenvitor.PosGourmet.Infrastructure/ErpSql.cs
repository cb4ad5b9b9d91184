using System.Data.Odbc;
using System.Globalization;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Runs Access SQL with its ? parameters in order: amounts go to the ERP as Double, flags as 1/0.</summary>
internal static class ErpSql
{
    public static List<T> Query<T>(this OdbcConnection connection, OdbcTransaction? transaction, string sql,
        Func<OdbcDataReader, T> map, params object?[] values)
    {
        using OdbcCommand command = Command(connection, transaction, sql, values);
        using OdbcDataReader reader = command.ExecuteReader();
        List<T> rows = [];
        while (reader.Read()) rows.Add(map(reader));
        return rows;
    }

    /// <summary>The first column of the first row, or null when there is none or it is NULL.</summary>
    public static object? Scalar(this OdbcConnection connection, OdbcTransaction? transaction, string sql, params object?[] values)
    {
        using OdbcCommand command = Command(connection, transaction, sql, values);
        return command.ExecuteScalar() is { } value and not DBNull ? value : null;
    }

    public static int Execute(this OdbcConnection connection, OdbcTransaction? transaction, string sql, params object?[] values)
    {
        using OdbcCommand command = Command(connection, transaction, sql, values);
        return command.ExecuteNonQuery();
    }

    /// <summary>Inserts a row and returns the id its AutoNumber column got.</summary>
    public static int Insert(this OdbcConnection connection, OdbcTransaction? transaction, string sql, params object?[] values)
    {
        connection.Execute(transaction, sql, values);
        return Convert.ToInt32(connection.Scalar(transaction, "SELECT @@IDENTITY"), CultureInfo.InvariantCulture);
    }

    public static DateTime Date(this OdbcDataReader reader, string name) =>
        reader.Value(name) is { } value ? Convert.ToDateTime(value, CultureInfo.InvariantCulture) : DateTime.MinValue;

    /// <summary>A command with its ? parameters in order.</summary>
    public static OdbcCommand Command(OdbcConnection connection, OdbcTransaction? transaction, string sql, params object?[] values)
    {
        OdbcCommand command = new(sql, connection, transaction) { CommandTimeout = 30 };
        foreach (object? value in values)
            command.Parameters.AddWithValue("@p" + command.Parameters.Count, value switch
            {
                null => DBNull.Value, decimal amount => (double)amount, bool flag => flag ? 1 : 0, _ => value
            });
        return command;
    }
}
