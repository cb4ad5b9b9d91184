/*
 * Searches, reads and saves ERP products together with their price and stock in the configured
 * sub-unit (WarehouseId). Every read uses ProductQuery, which left-joins the product to that
 * sub-unit's PRODUTOS_SUBUNIDADE row, so a product with no row there is still returned. Save
 * checks the code and VAT rate, creates or updates the product, then updates or inserts its
 * sub-unit price, all in one transaction.
 */
using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>A product as the product form edits it; Price (with VAT) and Stock are the configured sub-unit's, Stock read only.</summary>
public sealed record ErpProduct(int Id, string Code, string Name, string SecondaryName, string Reference, string Barcode,
    string Unit, int VatId, decimal Price, decimal Stock, bool MovesStock, bool Discontinued);

/// <summary>
/// A VAT rate from the IVA table, offered in the product form.
/// </summary>
public sealed record ErpVatRate(int Id, string Description, decimal Rate);

/// <summary>Finds, creates and edits the ERP's products (PRODUTOS) and their price in the configured sub-unit.</summary>
public sealed class AccessErpProductManager(ZenvitorErpConfiguration configuration)
{
    /// <summary>
    /// The sub-unit filter is inside the derived table, so its ? comes first: every query built on
    /// this text must pass WarehouseId before its own parameters.
    /// </summary>
    private const string ProductQuery = """
        P.ID,P.ItemSKU,P.NOME,P.NOME2,P.Referencias,P.CodigoBarrasStock,P.UNIDADE,P.IVA_ID,P.MOVIMENTA_STOCK,P.DESCONTINUADO,
         S.PVP1,S.STOCK FROM PRODUTOS AS P
         LEFT JOIN (SELECT PRODUTO_ID,PVP1,STOCK FROM PRODUTOS_SUBUNIDADE WHERE SUB_UNIDADE_ID=?) AS S ON S.PRODUTO_ID=P.ID
        """;

    /// <summary>Products whose name, code, reference or barcode contains the text (all when blank), by name; at most 200.</summary>
    public IReadOnlyList<ErpProduct> Search(string text)
    {
        // Blank text gives "%%", which matches any non-null value; a % or _ typed by the user also
        // acts as a wildcard.
        string pattern = "%" + text.Trim() + "%";
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        // The same pattern is bound four times, once per searched column, after WarehouseId.
        return connection.Query(null, "SELECT TOP 200 " + ProductQuery +
            " WHERE P.NOME Like ? OR P.ItemSKU Like ? OR P.Referencias Like ? OR P.CodigoBarrasStock Like ? ORDER BY P.NOME,P.ID",
            Map, configuration.WarehouseId, pattern, pattern, pattern, pattern);
    }

    /// <summary>
    /// Throws when no product has the id.
    /// </summary>
    public ErpProduct Read(int id)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        // Parameters in order: WarehouseId for the derived table, then the product id.
        return connection.Query(null, "SELECT " + ProductQuery + " WHERE P.ID=?", Map, configuration.WarehouseId, id).FirstOrDefault()
            ?? throw new InvalidOperationException($"O artigo {id} não existe no Zenvitor ERP.");
    }

    /// <summary>
    /// Ordered by rate, then by id for rates that are equal.
    /// </summary>
    public IReadOnlyList<ErpVatRate> ReadVatRates()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        return connection.Query(null, "SELECT ID,DESCRICAO,TAXA FROM IVA ORDER BY TAXA,ID",
            reader => new ErpVatRate(reader.Integer("ID"), reader.Text("DESCRICAO"), reader.Amount("TAXA")));
    }

    /// <summary>Creates the product (Id 0) or updates it, with its price in the sub-unit; returns its id. Codes are unique.</summary>
    public int Save(ErpProduct product)
    {
        // Whitespace-only codes and names count as blank.
        if (string.IsNullOrWhiteSpace(product.Code) || string.IsNullOrWhiteSpace(product.Name))
            throw new InvalidOperationException("Indique o código e a designação do artigo.");
        // A price of exactly 0 is accepted.
        if (product.Price < 0m) throw new InvalidOperationException("O preço do artigo não pode ser negativo.");
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        using OdbcTransaction transaction = connection.BeginTransaction();
        // Any other product (ID<>Id) with the trimmed code blocks the save; on creation Id is 0,
        // so it is compared against every existing product.
        if (connection.Scalar(transaction, "SELECT TOP 1 NOME FROM PRODUTOS WHERE ItemSKU=? AND ID<>?", product.Code.Trim(), product.Id) is { } other)
            throw new InvalidOperationException($"O código {product.Code.Trim()} já pertence ao artigo {Convert.ToString(other)?.Trim()}.");
        // The VAT id must exist in IVA, and this check runs inside the transaction, before
        // anything is written.
        if (connection.Scalar(transaction, "SELECT ID FROM IVA WHERE ID=?", product.VatId) is null)
            throw new InvalidOperationException("Seleccione a taxa de IVA do artigo.");
        // The order matches both the INSERT and the UPDATE column lists; a blank unit is stored as
        // "UN".
        object?[] values = [product.Code.Trim(), product.Name.Trim(), product.SecondaryName.Trim(), product.Reference.Trim(),
            product.Barcode.Trim(), product.Unit.Trim() is { Length: > 0 } unit ? unit : "UN", product.VatId, product.MovesStock, product.Discontinued];
        // Holds the id that the price write below uses: the new id on creation, otherwise the
        // given one.
        int id = product.Id;
        // Id 0 means create; the id Insert returns becomes the product's id.
        if (id == 0)
            id = connection.Insert(transaction, """
                INSERT INTO PRODUTOS (ItemSKU,NOME,NOME2,Referencias,CodigoBarrasStock,UNIDADE,IVA_ID,MOVIMENTA_STOCK,DESCONTINUADO)
                 VALUES (?,?,?,?,?,?,?,?,?)
                """, values);
        else if (connection.Execute(transaction, """
                UPDATE PRODUTOS SET ItemSKU=?,NOME=?,NOME2=?,Referencias=?,CodigoBarrasStock=?,UNIDADE=?,IVA_ID=?,MOVIMENTA_STOCK=?,
                 DESCONTINUADO=? WHERE ID=?
                """, [.. values, id]) == 0)
            throw new InvalidOperationException($"O artigo {id} não existe no Zenvitor ERP.");
        // Updates the sub-unit price row or, when there is none, inserts one with stock 0; Save
        // changes stock only here, when it creates that row.
        if (connection.Execute(transaction, "UPDATE PRODUTOS_SUBUNIDADE SET PVP1=? WHERE PRODUTO_ID=? AND SUB_UNIDADE_ID=?",
                product.Price, id, configuration.WarehouseId) == 0)
            connection.Execute(transaction, "INSERT INTO PRODUTOS_SUBUNIDADE (PRODUTO_ID,SUB_UNIDADE_ID,PVP1,STOCK) VALUES (?,?,?,0)",
                id, configuration.WarehouseId, product.Price);
        // Nothing is saved unless every step above succeeded.
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// The column names must match those selected by ProductQuery.
    /// </summary>
    private static ErpProduct Map(OdbcDataReader reader) => new(reader.Integer("ID"), reader.Text("ItemSKU"), reader.Text("NOME"),
        reader.Text("NOME2"), reader.Text("Referencias"), reader.Text("CodigoBarrasStock"), reader.Text("UNIDADE"),
        reader.Integer("IVA_ID"), reader.Amount("PVP1"), reader.Amount("STOCK"), reader.Flag("MOVIMENTA_STOCK"), reader.Flag("DESCONTINUADO"));
}
