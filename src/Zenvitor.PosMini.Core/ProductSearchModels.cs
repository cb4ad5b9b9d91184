using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosMini.Core;

/// <summary>One product row found by the ERP search, with the code columns it holds.</summary>
public sealed record ProductSearchRecord(
    int ProductId, string InternalCode, string LegacyKey, string Reference, string Description,
    string SecondaryName, string StockBarcode, string WholesaleBarcode, string RetailBarcode)
{
    /// <summary>Same precedence as for catalogue products: stock, wholesale, retail barcode, code, reference.</summary>
    public ProductSearchExactSource ExactSource(string query)
    {
        bool Same(string value) => !string.IsNullOrEmpty(value) && value.Equals(query, StringComparison.OrdinalIgnoreCase);
        if (Same(StockBarcode)) return ProductSearchExactSource.CodigoBarrasStock;
        if (Same(WholesaleBarcode)) return ProductSearchExactSource.CodigoBarrasGrosso;
        if (Same(RetailBarcode)) return ProductSearchExactSource.CodigoBarrasRetalho;
        if (Same(InternalCode) || Same(LegacyKey)) return ProductSearchExactSource.InternalCode;
        return Same(Reference) ? ProductSearchExactSource.Reference : ProductSearchExactSource.None;
    }
}

/// <summary>ExactCodeCount counts every product id holding the exact code, found or not.</summary>
public sealed record ProductSearchResult(
    ProductSearchMatch Match,
    IReadOnlyList<Product> Products,
    ProductSearchField? ExactField = null,
    IReadOnlyDictionary<int, ProductSearchExactSource>? ExactSources = null,
    int ExactCodeCount = 0)
{
    public bool HasDuplicateExactCode => Match == ProductSearchMatch.Exact && ExactCodeCount > 1;
}
