/*
 * Reasons an account moves shifts: payment recovery or automatic succession.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public enum AccountShiftTransferReason
{
    RecoveryForPayment,
    AutomaticShiftSuccession
}
