/*
 * Flattens a Product into a read-only row for the article search grid and keeps the source Product
 * alongside it.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosMini.WinForms;

/// <summary>Linha enriquecida apenas para a grelha do pesquisador.</summary>
internal sealed class ArticleSearchResultRow
{
    /// <summary>
    /// Blank reference and unit become null rather than whitespace. Stock is null for products that
    /// don't control stock, which keeps untracked distinct from a count of zero.
    /// </summary>
    internal static ArticleSearchResultRow From(Product product) => new()
    {
        Code = product.Code,
        Description = product.Name,
        Reference = string.IsNullOrWhiteSpace(product.Reference) ? null : product.Reference,
        Unit = string.IsNullOrWhiteSpace(product.Unit) ? null : product.Unit,
        UnitPrice = product.GrossPrice,
        TaxPercentage = product.VatRate,
        StockQuantity = product.ControlsStock ? product.Stock : null,
        SourceItem = product
    };

    public string Code { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? Reference { get; init; }
    public string? Unit { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal TaxPercentage { get; init; }
    public decimal? StockQuantity { get; init; }
    /// <summary>
    /// From always sets this; the null-forgiving default only satisfies nullable analysis.
    /// </summary>
    public Product SourceItem { get; init; } = null!;
}
