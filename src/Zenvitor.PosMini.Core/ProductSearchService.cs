/*
 * Turns scanner or typed input into a list of available products, marked as an exact or a partial
 * match. Input is first stripped of scanner terminators, then the caller's products are reduced to
 * one available product per Id. With a repository, the exact lookup and then the text lookup
 * return records whose ids are resolved against that set, and missing products are loaded on
 * demand. Without a repository, the in-memory set is scanned field by field. An exact code match
 * always comes before any text search, and an empty query returns None.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosMini.Core;

/// <summary>Pesquisa produtos primeiro por código exato e, em alternativa, por texto.</summary>
public sealed class ProductSearchService
{
    /// <summary>
    /// Tried after the configured fields, so a code match is still found when the settings leave
    /// these fields out. Description is never used for exact matching.
    /// </summary>
    private static readonly ProductSearchField[] MandatoryExactFields =
    {
        ProductSearchField.Barcode,
        ProductSearchField.InternalCode,
        ProductSearchField.Reference
    };

    /// <summary>
    /// Partial search always covers these fields, in addition to any configured ones.
    /// </summary>
    private static readonly ProductSearchField[] MandatoryTextFields =
    {
        ProductSearchField.Description,
        ProductSearchField.Reference,
        ProductSearchField.InternalCode,
        ProductSearchField.Barcode
    };
    /// <summary>
    /// When null, Search uses only the in-memory scan of the source products.
    /// </summary>
    private readonly IProductSearchRepository? _repository;

    public ProductSearchService(IProductSearchRepository? repository = null)
    {
        _repository = repository;
    }

    public ProductSearchResult Search(
        IEnumerable<Product> source,
        string input,
        IReadOnlyList<ProductSearchField> fieldOrder)
    {
        var query = NormalizeScannerInput(input);
        if (query.Length == 0)
        {
            return new ProductSearchResult(ProductSearchMatch.None, Array.Empty<Product>());
        }

        // If the source has duplicate Ids, the first available product is kept. Resolve adds
        // loaded products to this dictionary, so the text phase reuses products the exact phase
        // loaded.
        var available = source
            .Where(product => product.IsAvailable)
            .GroupBy(product => product.Id)
            .ToDictionary(group => group.Key, group => group.First());

        if (_repository is not null)
        {
            var exactRecords = _repository.FindExact(query);
            var exactMatches = Resolve(exactRecords, available);
            if (exactMatches.Count > 0)
            {
                // For each product id, takes the first non-None source among its records; if none
                // matches, FirstOrDefault yields None, the enum's default.
                var exactSources = exactRecords
                    .GroupBy(record => record.ProductId)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Select(record => record.ExactSource(query))
                            .FirstOrDefault(value => value != ProductSearchExactSource.None));
                // The matched field comes from the first dictionary entry. The last value counts
                // distinct record ids, including any Resolve dropped, so it can exceed
                // exactMatches.Count.
                return new ProductSearchResult(
                    ProductSearchMatch.Exact,
                    exactMatches,
                    ToSearchField(exactSources.Values.FirstOrDefault()),
                    exactSources,
                    exactRecords.Select(record => record.ProductId).Distinct().Count());
            }

            // Reached only when no exact record resolves to an available product.
            var textMatches = Resolve(_repository.FindText(query), available);
            return new ProductSearchResult(
                textMatches.Count == 0 ? ProductSearchMatch.None : ProductSearchMatch.Partial,
                textMatches);
        }

        // 1) Correspondência exata nos campos de código, na ordem das definições.
        foreach (var field in OrderedFields(fieldOrder, MandatoryExactFields))
        {
            // The first field with any hit returns at once, so later fields are never checked. For
            // example, with [Barcode, InternalCode, Reference], a barcode hit on one product hides
            // a reference hit on another.
            var exact = available.Values
                .Where(product => Values(product, field).Any(value => EqualsCode(value, query)))
                .OrderBy(product => product.Name)
                .ToList();
            if (exact.Count > 0)
            {
                // The source is recomputed from all code fields of the product. A product matched
                // only through EanBarcode gets None, because ExactSource does not check that
                // barcode.
                var exactSources = exact.ToDictionary(product => product.Id, product => ExactSource(product, query));
                return new ProductSearchResult(
                    ProductSearchMatch.Exact,
                    exact,
                    field,
                    exactSources,
                    exact.Count);
            }
        }

        // 2) Pesquisa parcial nos campos definidos e nos obrigatórios.
        var matches = OrderedFields(fieldOrder, MandatoryTextFields)
            .SelectMany(field => available.Values.Where(product =>
                Values(product, field).Any(value => TextSearch.Contains(value, query))))
            .DistinctBy(product => product.Id)
            .OrderBy(product => product.Name)
            .ToList();

        return new ProductSearchResult(
            matches.Count == 0 ? ProductSearchMatch.None : ProductSearchMatch.Partial,
            matches);
    }

    /// <summary>Remove apenas o fecho típico dos leitores; preserva código e espaços internos.</summary>
    public static string NormalizeScannerInput(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        // Only spaces, CR, LF and tabs are trimmed, and only at the ends. For example, "
        // 7891\r\n" becomes "7891" and "AB 12\n" becomes "AB 12". Input made only of terminators
        // yields an empty string.
        var start = 0;
        var end = input.Length - 1;
        while (start <= end && IsScannerTerminator(input[start]))
        {
            start++;
        }

        while (end >= start && IsScannerTerminator(input[end]))
        {
            end--;
        }

        return start <= end ? input[start..(end + 1)] : string.Empty;
    }

    /// <summary>
    /// Keeps the records' order, drops ids of zero or less and repeated ids, then loads all missing
    /// ids in one batch. Ids that are still absent or unavailable are left out. It is called only
    /// when _repository is set.
    /// </summary>
    private IReadOnlyList<Product> Resolve(
        IReadOnlyList<ProductSearchRecord> records,
        IDictionary<int, Product> available)
    {
        var ids = records.Select(record => record.ProductId).Where(id => id > 0).Distinct().ToList();
        var missing = ids.Where(id => !available.ContainsKey(id)).ToList();
        if (missing.Count > 0)
        {
            foreach (var product in _repository!.LoadProducts(missing).Where(product => product.IsAvailable))
            {
                available[product.Id] = product;
            }
        }

        return ids.Where(available.ContainsKey).Select(id => available[id]).ToList();
    }

    /// <summary>
    /// Configured fields come first, then any mandatory ones not already listed; Distinct keeps the
    /// first occurrence. For example, [Reference] followed by the exact fields gives [Reference,
    /// Barcode, InternalCode].
    /// </summary>
    private static IReadOnlyList<ProductSearchField> OrderedFields(
        IReadOnlyList<ProductSearchField> configured,
        IReadOnlyList<ProductSearchField> mandatory)
        => configured.Concat(mandatory).Distinct().ToList();


    private static bool IsScannerTerminator(char value)
        => value == ' ' || value == '\r' || value == '\n' || value == '\t';

    /// <summary>
    /// Uses an ordinal, case-insensitive comparison, so "abc1" equals "ABC1". A null or empty value
    /// never matches.
    /// </summary>
    private static bool EqualsCode(string? value, string query)
        => !string.IsNullOrEmpty(value) && value.Equals(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All three barcode sources map to Barcode, and None maps to null.
    /// </summary>
    private static ProductSearchField? ToSearchField(ProductSearchExactSource source) => source switch
    {
        ProductSearchExactSource.CodigoBarrasStock
            or ProductSearchExactSource.CodigoBarrasGrosso
            or ProductSearchExactSource.CodigoBarrasRetalho => ProductSearchField.Barcode,
        ProductSearchExactSource.InternalCode => ProductSearchField.InternalCode,
        ProductSearchExactSource.Reference => ProductSearchField.Reference,
        _ => null
    };

    /// <summary>
    /// Checks in priority order: stock, wholesale and retail barcodes, then code or legacy key,
    /// then reference.
    /// </summary>
    private static ProductSearchExactSource ExactSource(Product product, string query)
    {
        if (EqualsCode(product.StockBarcode, query)) return ProductSearchExactSource.CodigoBarrasStock;
        if (EqualsCode(product.WholesaleBarcode, query)) return ProductSearchExactSource.CodigoBarrasGrosso;
        if (EqualsCode(product.RetailBarcode, query)) return ProductSearchExactSource.CodigoBarrasRetalho;
        if (EqualsCode(product.Code, query) || EqualsCode(product.LegacyKey, query))
            return ProductSearchExactSource.InternalCode;
        return EqualsCode(product.Reference, query)
            ? ProductSearchExactSource.Reference
            : ProductSearchExactSource.None;
    }

    /// <summary>
    /// Barcode also includes EanBarcode, and Description covers both names. Any other field value
    /// gives an empty list, so it never matches.
    /// </summary>
    internal static IReadOnlyList<string> Values(Product product, ProductSearchField field) => field switch
    {
        ProductSearchField.Barcode => new[]
        {
            product.StockBarcode, product.WholesaleBarcode, product.RetailBarcode, product.EanBarcode
        },
        ProductSearchField.InternalCode => new[] { product.Code, product.LegacyKey },
        ProductSearchField.Reference => new[] { product.Reference },
        ProductSearchField.Description => new[] { product.Name, product.SecondaryName },
        _ => Array.Empty<string>()
    };
}
