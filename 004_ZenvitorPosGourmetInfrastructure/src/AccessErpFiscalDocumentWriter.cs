using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using System.Data.Common;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed partial class AccessErpFiscalDocumentWriter
{
    private sealed record ReceiptSource(int Id, string Number, int TypeId, int CustomerId, string Customer,
        string CustomerTaxId, string CustomerPhone, decimal Total, decimal Paid, decimal Outstanding,
        bool Cancelled, bool Locked, int FinancialType, bool IsSettlementDocument, bool IsCurrentAccount);
    /// <summary>
    /// Carries the document type and total of a previously issued tax document together with its
    /// result.
    /// </summary>
    private sealed record ExistingFiscalIssue(ErpFiscalIssueResult Result, int DocumentTypeId, decimal Total);

    private sealed record ProductInfo(int Id, string LegacyCode, string Name, int VatId, decimal VatRate,
        bool MovesStock, int BaseUnitId, int SalesUnitId, decimal SalesFactor, string Unit);

    private sealed record DocumentTypeInfo(int Id, string Code, string Description, string SaftInvoiceType,
        string SaftSourceDocument, int FinancialMovement, int StockMovement, bool Financial,
        bool RequiresSettlement, bool ProcessesVat, bool UpdateAverageCost, bool UpdateLastCost, bool Stock,
        bool CurrentAccount, bool AllowsNegativeQuantity, bool AllowsNegativeTotal, int AuthorizationLevel,
        bool IsSettlementDocument)
    {
        /// <summary>
        /// Payment is required only when a type is both financial and requires settlement. A
        /// financial type without settlement, or a settlement flag on a non-financial type, gives
        /// false.
        /// </summary>
        public bool PaymentRequired => Financial && RequiresSettlement;
    }
}
