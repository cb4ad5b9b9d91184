/*
 * Groups the withdrawal dialog's inputs in a positional record whose init-only properties are set
 * once through its constructor.
 */
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using System.Drawing.Drawing2D;

namespace Zenvitor.PosMini.WinForms;

/// <summary>
/// Record equality compares QuickAmounts by list reference, not element by element, and a null
/// EstimatedCashBefore means no estimate.
/// </summary>
internal sealed record CashWithdrawalDialogContext(
    ErpShiftSummary Shift,
    ErpUserSession User,
    IReadOnlyList<decimal> QuickAmounts,
    decimal? EstimatedCashBefore,
    int DocumentTypeId);
