/*
 * Reads a till's catalogue from the ERP's Access database over ODBC. Read opens one connection and
 * runs three queries on it: the products of the configured warehouse, the payment methods flagged
 * for POS use, and the sales document types the session's profile may create. ReadProductsByIds
 * runs the same product query narrowed to the given ids. All queries use positional ? markers, so
 * parameters must be added in the order the markers appear.
 */
using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>The ERP catalogue a till sells from.</summary>
public sealed record ErpCatalog(IReadOnlyList<Product> Products, IReadOnlyList<PaymentMethod> PaymentMethods,
    IReadOnlyList<SalesDocumentType> SalesDocumentTypes);

/// <summary>
/// Reads the catalogue of the configured warehouse: products with price, VAT and stock, the POS
/// payment methods and the sales document types the user's profile may create (DocTipo;X;Criar).
/// Discontinued products are left out when includeUnavailable is false and read as unavailable
/// otherwise.
/// </summary>
public sealed class AccessErpCatalogReader(ZenvitorErpConfiguration configuration, ErpUserSession session,
    bool includeUnavailable = true)
{
    /// <summary>
    /// Rows with a blank or null designation are dropped, because &amp; '' turns null into an empty
    /// string. The query ends in a WHERE clause, so ReadProducts appends filters that start with
    /// AND.
    /// </summary>
    private const string ProductQuery = """
        SELECT L.ID,L.ItemSKU,L.Artigo,L.DESIGNACAO,L.UNIDADE,L.PVP1,L.STOCK,L.MOVIMENTA_STOCK,L.DESCONTINUADO,
         Nz(L.TAXA_IVA,0) AS TaxaIva,P.NOME2,P.Referencias,P.CodigoBarrasStock,P.CodigoBarrasGrosso,P.CodigoBarrasRetalho
         FROM lstArtigosPrecos AS L INNER JOIN PRODUTOS AS P ON P.ID=L.ID
         WHERE L.SUB_UNIDADE_ID=? AND Len(Trim(L.DESIGNACAO & ''))>0
        """;

    public ErpCatalog Read()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        using OdbcCommand payments = new("SELECT ID,DESCRICAO FROM FORMAS_PAGAMENTO WHERE UtilizaPOS<>0 ORDER BY ID", connection);
        using OdbcCommand documents = new("""
            SELECT T.ID,T.TIPO,T.DESCRICAO,T.TIPO_SAFT,T.FINANCEIRO,T.LIQUIDACAO,T.CONTA_CORRENTE FROM FACTURAS_TIPO AS T
             WHERE T.VENDA<>0 AND EXISTS (SELECT N.ID FROM Navegador_Permissoes AS N WHERE N.UTILIZADOR_PERFIL=?
             AND (N.Permite<>0 OR N.Permite Is Null) AND N.Chave Like 'DocTipo;' & T.TIPO & ';Criar')
             ORDER BY T.ID
            """, connection);
        // Fills the single profile marker of the document query. A permission row whose Permite is
        // null counts as allowed.
        documents.Parameters.Add("@profile", OdbcType.Int).Value = session.ProfileId;
        // Products come from the whole warehouse, with an empty filter and no ids. A document type
        // requires payment only when both FINANCEIRO and LIQUIDACAO are set, and that flag is what
        // PaymentSettlement.Validate receives on close. LIQUIDACAO alone sets only
        // RequiresSettlement.
        return new(ReadProducts(connection, "", []),
            ReadAll(payments, reader => new PaymentMethod { Id = reader.Integer("ID"), DisplayName = reader.Text("DESCRICAO") }),
            ReadAll(documents, reader => new SalesDocumentType
            {
                Id = reader.Integer("ID"), Code = reader.Text("TIPO_SAFT"), Abbreviation = reader.Text("TIPO"),
                DisplayName = reader.Text("DESCRICAO"), IsCurrentAccount = reader.Flag("CONTA_CORRENTE"),
                RequiresSettlement = reader.Flag("LIQUIDACAO"),
                PaymentRequired = reader.Flag("FINANCEIRO") && reader.Flag("LIQUIDACAO")
            }));
    }

    public IReadOnlyList<Product> ReadProductsByIds(IReadOnlyCollection<int> productIds)
    {
        // An empty id set returns at once, without opening a connection and without building an
        // empty IN list.
        if (productIds.Count == 0) return [];
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        // The filter has one marker per id, so three ids give " AND L.ID IN (?,?,?)".
        return ReadProducts(connection, $" AND L.ID IN ({string.Join(",", productIds.Select(_ => "?"))})", productIds);
    }

    /// <summary>
    /// With includeUnavailable false, discontinued rows are filtered out in SQL. Otherwise they
    /// load with IsAvailable false, which AddProductQuantity refuses.
    /// </summary>
    private List<Product> ReadProducts(OdbcConnection connection, string filter, IEnumerable<int> ids)
    {
        using OdbcCommand command = new(ProductQuery + (includeUnavailable ? "" : " AND L.DESCONTINUADO=0") + filter
            + " ORDER BY L.DESIGNACAO,L.ID", connection) { CommandTimeout = 60 };
        // The warehouse marker comes first in the query, so its parameter is added before the ids,
        // which follow in the same order as their markers.
        command.Parameters.Add("@warehouse", OdbcType.Int).Value = configuration.WarehouseId;
        foreach (int id in ids) command.Parameters.Add("@id", OdbcType.Int).Value = id;
        // An empty unit falls back to UN.
        return ReadAll(command, reader => new Product
        {
            Id = reader.Integer("ID"), Code = reader.Text("ItemSKU"), LegacyKey = reader.Text("Artigo"),
            Reference = reader.Text("Referencias"), Name = reader.Text("DESIGNACAO"), SecondaryName = reader.Text("NOME2"),
            StockBarcode = reader.Text("CodigoBarrasStock"), WholesaleBarcode = reader.Text("CodigoBarrasGrosso"),
            RetailBarcode = reader.Text("CodigoBarrasRetalho"), Unit = reader.Text("UNIDADE") is { Length: > 0 } unit ? unit : "UN",
            GrossPrice = reader.Amount("PVP1"), VatRate = reader.Amount("TaxaIva"), Stock = reader.Amount("STOCK"),
            ControlsStock = reader.Flag("MOVIMENTA_STOCK"), IsAvailable = !reader.Flag("DESCONTINUADO")
        });
    }

    /// <summary>
    /// Maps every row into a list and disposes of the reader before returning.
    /// </summary>
    private static List<T> ReadAll<T>(OdbcCommand command, Func<OdbcDataReader, T> map)
    {
        using OdbcDataReader reader = command.ExecuteReader();
        List<T> values = [];
        while (reader.Read()) values.Add(map(reader));
        return values;
    }
}
