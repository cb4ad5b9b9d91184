using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>A customer of the ERP: a third party (TERCEIROS) marked CLIENTE.</summary>
public sealed record ErpCustomer(int Id, string Code, string Name, string TaxId, string Phone);

/// <summary>A third party as the co-payment setup picks it; PosCode is its code at the till (an insurer's ADV payer code).</summary>
public sealed record PartnerLookupRow(int ThirdPartyId, string Code, string PosCode, string Description, string TaxId);

public sealed class AccessErpCustomerManager(ZenvitorErpConfiguration configuration)
{
    private const string CustomerQuery = "CODIGO,NOME,NIF,TELEFONE,ID FROM TERCEIROS WHERE CLIENTE<>0 AND INACTIVO=0";

    /// <summary>Active customers whose name, tax id, code or phone contains the text (all when blank), by name; at most limit.</summary>
    public IReadOnlyList<ErpCustomer> Search(string text, int limit)
    {
        string pattern = "%" + text.Trim() + "%";
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        return connection.Query(null, $"SELECT TOP {Math.Max(1, limit)} {CustomerQuery}" +
            " AND (NOME Like ? OR NIF Like ? OR CODIGO Like ? OR TELEFONE Like ?) ORDER BY NOME,ID",
            Map, pattern, pattern, pattern, pattern);
    }

    public ErpCustomer Read(int id)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        return connection.Query(null, $"SELECT {CustomerQuery} AND ID=?", Map, id).FirstOrDefault()
            ?? throw new InvalidOperationException($"O cliente {id} não existe ou está inactivo no Zenvitor ERP.");
    }

    /// <summary>Active third parties whose name, code, till code or tax id contains the text, by name; at most 200.</summary>
    public IReadOnlyList<PartnerLookupRow> SearchPartners(string text, bool onlyPartnerEntities)
    {
        string pattern = "%" + text.Trim() + "%";
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        return connection.Query(null, "SELECT TOP 200 ID,CODIGO,CODIGO_POS,NOME,NIF FROM TERCEIROS WHERE INACTIVO=0" +
            (onlyPartnerEntities ? " AND ENTIDADE_PARCEIRA<>0" : "") +
            " AND (NOME Like ? OR CODIGO Like ? OR CODIGO_POS Like ? OR NIF Like ?) ORDER BY NOME,ID",
            reader => new PartnerLookupRow(reader.Integer("ID"), reader.Text("CODIGO"), reader.Text("CODIGO_POS"), reader.Text("NOME"),
                reader.Text("NIF")), pattern, pattern, pattern, pattern);
    }

    private static ErpCustomer Map(OdbcDataReader reader) =>
        new(reader.Integer("ID"), reader.Text("CODIGO"), reader.Text("NOME"), reader.Text("NIF"), reader.Text("TELEFONE"));
}
