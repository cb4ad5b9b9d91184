/*
 * Searches the product price list of the configured warehouse. It finds products either by exact
 * match on barcodes, codes and reference, or by substring match across names, codes and barcodes.
 * It returns lightweight search records, and full products are loaded later by id through the
 * catalog reader. Both queries skip discontinued rows and rows with a blank designation, and sort
 * by designation and then product id. Results are capped at 200 both by TOP in the SQL and by the
 * read loop.
 */
using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.Infrastructure;

/// <summary>Bounded product search by exact code or contained text.</summary>
public sealed class AccessErpProductSearchRepository : IProductSearchRepository
{
    /// <summary>
    /// The read loop enforces this limit even if Access's TOP returns extra rows tied on the ORDER
    /// BY columns. Keep it equal to TOP 200 in both queries.
    /// </summary>
    private const int ResultLimit = 200;
    private readonly ZenvitorErpConfiguration _configuration;
    private readonly AccessErpCatalogReader _catalogReader;

    /// <summary>Creates search over the configured ERP database and warehouse.</summary>
    public AccessErpProductSearchRepository(ZenvitorErpConfiguration configuration, ErpUserSession user)
    {
        _configuration = configuration;
        // The catalog reader is built with the user session and is used only by LoadProducts.
        _catalogReader = new AccessErpCatalogReader(configuration, user);
    }

    /// <summary>Returns up to 200 products whose barcode, code, legacy key or reference equals the query.</summary>
    public IReadOnlyList<ProductSearchRecord> FindExact(string query)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(_configuration, true);
        // TOP limits transferred rows.
        using OdbcCommand command = new("""
            SELECT TOP 200
             P.ID AS ProductId, L.ItemSKU AS InternalCode, L.Artigo AS LegacyKey,
             P.Referencias AS Reference, L.DESIGNACAO AS Description, P.NOME2 AS SecondaryName,
             P.CodigoBarrasStock AS StockBarcode, P.CodigoBarrasGrosso AS WholesaleBarcode,
             P.CodigoBarrasRetalho AS RetailBarcode
             FROM lstArtigosPrecos AS L INNER JOIN PRODUTOS AS P ON P.ID=L.ID
             WHERE L.SUB_UNIDADE_ID=? AND L.DESCONTINUADO=0 AND Len(Trim(L.DESIGNACAO & ''))>0
             AND (P.CodigoBarrasStock=? OR P.CodigoBarrasGrosso=? OR P.CodigoBarrasRetalho=?
             OR L.ItemSKU=? OR L.Artigo=? OR P.Referencias=?)
             ORDER BY L.DESIGNACAO,P.ID
            """, connection) { CommandTimeout = 20 };
        // ODBC parameters are positional, so the warehouse must be added first to match the first
        // ?, followed by the text values in order.
        command.Parameters.Add("@warehouse", OdbcType.Int).Value = _configuration.WarehouseId;
        // The same query string is bound to all six comparisons.
        AddTextParameters(command, query, 6);
        return Read(command);
    }

    /// <summary>Returns up to 200 products whose names, codes or barcodes contain the query.</summary>
    public IReadOnlyList<ProductSearchRecord> FindText(string query)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(_configuration, true);
        using OdbcCommand command = new("""
            SELECT TOP 200
             P.ID AS ProductId, L.ItemSKU AS InternalCode, L.Artigo AS LegacyKey,
             P.Referencias AS Reference, L.DESIGNACAO AS Description, P.NOME2 AS SecondaryName,
             P.CodigoBarrasStock AS StockBarcode, P.CodigoBarrasGrosso AS WholesaleBarcode,
             P.CodigoBarrasRetalho AS RetailBarcode
             FROM lstArtigosPrecos AS L INNER JOIN PRODUTOS AS P ON P.ID=L.ID
             WHERE L.SUB_UNIDADE_ID=? AND L.DESCONTINUADO=0 AND Len(Trim(L.DESIGNACAO & ''))>0
             AND (L.DESIGNACAO LIKE ? OR P.NOME2 LIKE ? OR P.Referencias LIKE ?
             OR L.ItemSKU LIKE ? OR L.Artigo LIKE ? OR P.CodigoBarrasStock LIKE ?
             OR P.CodigoBarrasGrosso LIKE ? OR P.CodigoBarrasRetalho LIKE ?)
             ORDER BY L.DESIGNACAO,P.ID
            """, connection) { CommandTimeout = 30 };
        command.Parameters.Add("@warehouse", OdbcType.Int).Value = _configuration.WarehouseId;
        // Example: "cola" becomes "%cola%". An empty query becomes "%%", which matches every
        // non-blank designation and so returns the first 200 products of the warehouse. Any % or _
        // typed by the user acts as a LIKE wildcard.
        AddTextParameters(command, "%" + query + "%", 8);
        return Read(command);
    }

    /// <summary>Loads the products for the given IDs through the catalog reader.</summary>
    public IReadOnlyList<Product> LoadProducts(IReadOnlyCollection<int> productIds)
        => _catalogReader.ReadProductsByIds(productIds);

    /// <summary>
    /// Adds count identical parameters. The names only need to be distinct, because binding follows
    /// the order of addition.
    /// </summary>
    private static void AddTextParameters(OdbcCommand command, string value, int count)
    {
        for (int index = 0; index < count; index++)
            command.Parameters.Add("@value" + index, OdbcType.Text, 255).Value = value;
    }

    private static IReadOnlyList<ProductSearchRecord> Read(OdbcCommand command)
    {
        using OdbcDataReader reader = command.ExecuteReader();
        List<ProductSearchRecord> records = [];
        while (reader.Read())
        {
            int productId = Integer(reader, "ProductId");
            // Rows with a null or non-positive id are skipped and do not count toward the limit.
            if (productId <= 0) continue;
            records.Add(new ProductSearchRecord(productId, Text(reader, "InternalCode"),
                Text(reader, "LegacyKey"), Text(reader, "Reference"), Text(reader, "Description"),
                Text(reader, "SecondaryName"), Text(reader, "StockBarcode"),
                Text(reader, "WholesaleBarcode"), Text(reader, "RetailBarcode")));
            if (records.Count >= ResultLimit) break;
        }
        return records;
    }

    private static object? Value(OdbcDataReader reader, string name) => reader[name] is DBNull ? null : reader[name];
    /// <summary>
    /// Unlike the permission reader, this does not trim, so codes and barcodes keep any surrounding
    /// spaces.
    /// </summary>
    private static string Text(OdbcDataReader reader, string name) => Convert.ToString(Value(reader, name)) ?? string.Empty;
    private static int Integer(OdbcDataReader reader, string name) => Convert.ToInt32(Value(reader, name) ?? 0);
}
