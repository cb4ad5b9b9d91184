/*
 * Reads the till's extra-report catalogue from the ERP database over ODBC, and fills in a chosen
 * report's parameters either as bound SQL values or as inline Crystal filter text. ExecuteQuery
 * and SubstituteCrystalParameters scan the report text with the same {?Name} pattern and resolve
 * every name through Value, so an unknown name fails the same way on both paths. ExecuteQuery
 * replaces each occurrence with a ? marker and binds the values in order of appearance.
 */
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Text.RegularExpressions;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosMini.Infrastructure;

/// <summary>
/// The ERP's extra reports for the till (Navegador_Relatorios rows with UtilizaPOS). A report's
/// SQL or Crystal filter names the chosen values as Crystal parameters: {?DataInicial},
/// {?DataFinal}, {?Empresa}, {?Utilizador}, {?SubUnidade}, {?TipoCaixa}.
/// </summary>
public sealed class AccessErpExtraReportReader(ZenvitorErpConfiguration configuration)
{
    /// <summary>
    /// Captures the word characters between {? and }, so {?Empresa} yields Empresa; a name with
    /// other characters does not match and stays in the text unchanged.
    /// </summary>
    private static readonly Regex Parameter = new(@"\{\?(\w+)\}");

    public IReadOnlyList<ErpExtraReport> ReadCatalog()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        using OdbcCommand command = new("""
            SELECT Chave,Nome,Modulo,Ficheiro,FiltroSQL,Categoria,Ordem FROM Navegador_Relatorios WHERE UtilizaPOS<>0
             ORDER BY Categoria,Ordem,Nome
            """, connection);
        using OdbcDataReader reader = command.ExecuteReader();
        List<ErpExtraReport> reports = [];
        while (reader.Read())
        {
            // A null category counts as 2, and any value outside 0 to 2 also becomes Other, so 5
            // maps to Other.
            int category = reader["Categoria"] is DBNull ? 2 : Convert.ToInt32(reader["Categoria"]);
            reports.Add(new(Text(reader, "Chave"), Text(reader, "Nome"), Text(reader, "Modulo"), Text(reader, "Ficheiro"),
                Text(reader, "FiltroSQL"), category is >= 0 and <= 2 ? (ExtraReportCategory)category : ExtraReportCategory.Other,
                reader["Ordem"] is DBNull ? 0 : Convert.ToInt32(reader["Ordem"])));
        }
        return reports;
    }

    /// <summary>Runs the report's SQL on a read-only connection, its parameters bound as ? values.</summary>
    public DataTable ExecuteQuery(ErpExtraReport report, ExtraReportParameters parameters)
    {
        if (report.IsCrystalReport || string.IsNullOrWhiteSpace(report.FilterOrSql))
            throw new InvalidOperationException($"O relatório «{report.Name}» não tem consulta SQL.");
        List<object> values = [];
        // Every occurrence adds its own value, so a parameter used twice is bound twice. An
        // unknown name throws here, before any connection is opened.
        string sql = Parameter.Replace(report.FilterOrSql, match =>
        {
            values.Add(Value(match.Groups[1].Value, parameters));
            return "?";
        });
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        using OdbcCommand command = new(sql, connection) { CommandTimeout = 120 };
        // The @p names are only labels, because ODBC binds ? markers by position, so this list
        // must stay in the order the markers were written.
        foreach (object value in values) command.Parameters.AddWithValue("@p" + command.Parameters.Count, value);
        using OdbcDataReader reader = command.ExecuteReader();
        DataTable table = new(report.Name);
        table.Load(reader);
        return table;
    }

    /// <summary>The Crystal filter with its parameters written as Crystal values: dates as Date(y,m,d), numbers as they are.</summary>
    public static string SubstituteCrystalParameters(string filter, ExtraReportParameters parameters) =>
        Parameter.Replace(filter ?? "", match => Value(match.Groups[1].Value, parameters) switch
        {
            DateTime date => $"Date({date.Year},{date.Month},{date.Day})",
            var value => Convert.ToString(value, CultureInfo.InvariantCulture)!
        });

    /// <summary>
    /// Names are matched case-insensitively, so {?datainicial} also works. The dates lose their
    /// time part, and the Crystal path writes them as Date(y,m,d).
    /// </summary>
    private static object Value(string name, ExtraReportParameters parameters) => name.ToLowerInvariant() switch
    {
        "datainicial" => parameters.From.Date,
        "datafinal" => parameters.To.Date,
        "empresa" => parameters.CompanyId,
        "utilizador" => parameters.UserId,
        "subunidade" => parameters.SubUnitId,
        "tipocaixa" => parameters.CashRegisterTypeId,
        _ => throw new InvalidOperationException($"O relatório usa o parâmetro desconhecido {{?{name}}}.")
    };

    /// <summary>
    /// A DBNull value becomes an empty string and is then trimmed.
    /// </summary>
    private static string Text(OdbcDataReader reader, string name) => Convert.ToString(reader[name])?.Trim() ?? "";
}
