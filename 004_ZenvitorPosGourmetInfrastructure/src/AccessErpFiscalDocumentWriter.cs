using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using System.Data.Common;
using System.Data.Odbc;
using System.Collections.Generic;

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

    private sealed record NumeratorRow(
        int Id,
        int TypeId,
        int WarehouseId,
        int Year,
        string Prefix,
        string Suffix,
        int Number,
        DateTime InitialDate,
        DateTime FinalDate,
        DateTime LastDate,
        int LastDocumentId,
        string LastHash,
        bool PerWarehouse);

    /// <summary>
    /// The number reserved for the new document, together with the previous document's id and hash.
    /// </summary>
    private sealed record ReservedNumerator(int Id, int NewNumber, string Prefix, string Suffix, bool PerWarehouse, int PreviousDocumentId, string PreviousHash);
    private sealed record LineCalculation(decimal Quantity, decimal Net, decimal Vat, decimal Gross, decimal Discount, bool MovesStock);

    private sealed record PreparedLine(
        IReadOnlyDictionary<string, object?> Values,
        LineCalculation Calculation);

    /// <summary>
    /// Running counts and amount totals for the lines of one document, filled only through Add.
    /// </summary>
    private sealed class InsertedLines
    {
        public int ActiveCount { get; private set; }
        public int RemovedCount { get; private set; }
        public decimal NetTotal { get; private set; }
        public decimal VatTotal { get; private set; }
        public decimal GrossTotal { get; private set; }
        public decimal DiscountTotal { get; private set; }

        public void Add(LineCalculation line, bool removed)
        {
            // Removed lines only raise RemovedCount, and their amounts never reach the totals, so
            // every total covers active lines alone.
            if (removed) { RemovedCount++; return; }
            ActiveCount++;
            NetTotal += line.Net;
            VatTotal += line.Vat;
            GrossTotal += line.Gross;
            DiscountTotal += line.Discount;
        }
    }
}
