using System.Collections.Generic;
using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed partial class AccessErpFiscalDocumentWriter
{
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
