using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

public static class AccessOdbcConnectionFactory
{
    /// <summary>Opens the company's ERP database through the Access ODBC driver; read-only connections refuse writes.</summary>
    public static OdbcConnection Open(ZenvitorErpConfiguration configuration, bool readOnly) =>
        Open(configuration.ErpConnectionString, readOnly);

    public static OdbcConnection Open(string connectionString, bool readOnly)
    {
        OdbcConnection connection = new(connectionString + (readOnly ? ";ReadOnly=1" : ""));
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }
}

public static class AccessOdbcDiagnostics
{
    /// <summary>Opens the company's database and reads from it; throws what the driver reports.</summary>
    public static void VerifyConnection(ZenvitorErpConfiguration configuration)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        using OdbcCommand command = new("SELECT TOP 1 ID FROM UTILIZADOR", connection) { CommandTimeout = 10 };
        command.ExecuteScalar();
    }

    /// <summary>
    /// True when the ODBC layer or the Access driver itself is missing or can't be loaded, as
    /// opposed to a database or settings failure: IM002/IM003 from the Windows driver manager,
    /// 01000 "Can't open lib" from unixODBC.
    /// </summary>
    public static bool IsDriverProblem(Exception exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
            if (current is DllNotFoundException or EntryPointNotFoundException
                || current is OdbcException odbc && odbc.Errors.Cast<OdbcError>().Any(error => error.SQLState is "IM002" or "IM003"
                    || error.SQLState == "01000" && error.Message.Contains("Can't open lib")))
                return true;
        return false;
    }
}

/// <summary>Reads ERP columns the way the ERP leaves them: NULL as 0 or empty text, text trimmed.</summary>
internal static class ErpRecord
{
    public static object? Value(this OdbcDataReader reader, string name) => reader[name] is DBNull ? null : reader[name];
    public static string Text(this OdbcDataReader reader, string name) => Convert.ToString(reader.Value(name))?.Trim() ?? "";
    public static int Integer(this OdbcDataReader reader, string name) => Convert.ToInt32(reader.Value(name) ?? 0);
    public static bool Flag(this OdbcDataReader reader, string name) => Convert.ToInt32(reader.Value(name) ?? 0) != 0;
    public static decimal Amount(this OdbcDataReader reader, string name) =>
        Convert.ToDecimal(reader.Value(name) ?? 0m, System.Globalization.CultureInfo.InvariantCulture);
}
