/*
 * Enums shared across the mini point-of-sale core. They cover the search fields, exact-match
 * sources and match kinds used by ProductSearchService, options for repeated products, PLU values
 * and theme, the switchable features, and the restricted operations that IAuthorizationEligibility
 * checks a supervisor against.
 */
namespace Zenvitor.PosMini.Core;

public enum ProductSearchField
{
    Barcode,
    InternalCode,
    Reference,
    Description
}

public enum ProductSearchExactSource
{
    /// <summary>
    /// As the default value, None is what FirstOrDefault returns when no record has a matching
    /// code.
    /// </summary>
    None,
    CodigoBarrasStock,
    CodigoBarrasGrosso,
    CodigoBarrasRetalho,
    InternalCode,
    Reference
}

public enum ProductSearchMatch
{
    /// <summary>
    /// Returned both for an empty query and when nothing matches.
    /// </summary>
    None,
    Exact,
    Partial
}

/// <summary>Regras aplicadas à quantidade de um produto já existente no cupão.</summary>
public enum RepeatedProductMode
{
    SeparateLine,
    Aggregate,
    AggregateAndMoveToEnd
}

public enum MiniFeature
{
    Scale,
    CustomerCard,
    CashDrawer,
    Discount,
    ChangeQuantity,
    RemoveProduct,
    Search,
    Calculator,
    CashWithdrawal,
    SupervisorAuthorization,
    SuspendedSales,
    ChangeUnitPrice,
    ChangeTaxRate,
    Promotions,
    Plu,
    Participation
}

public enum PluValueMode
{
    Weight,
    TotalPrice
}

public enum PosThemeMode
{
    Light,
    Dark
}

public enum RestrictedOperation
{
    RemoveProduct,
    ChangeQuantity,
    ChangeUnitPrice,
    Discount,
    ChangeTaxRate,
    SellWithoutStock,
    IdentifyCustomer,
    OpenCashDrawer,
    CashWithdrawal,
    ManualMemberCategory
}
