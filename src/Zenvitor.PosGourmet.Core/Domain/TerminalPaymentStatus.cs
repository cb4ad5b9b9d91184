/*
 * States of a terminal payment, plus NotApplicable when none applies.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public enum TerminalPaymentStatus
{
    NotApplicable,
    Pending,
    Approved,
    Declined,
    Cancelled,
    Error
}
