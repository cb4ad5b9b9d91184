using System.Data.Odbc;
using System.Data.Common;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed partial class AccessErpFiscalDocumentWriter
{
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
}
