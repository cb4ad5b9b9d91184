/*
 * Online order states, including partial acceptance alongside accepted and rejected.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public enum OnlineOrderStatus
{
    Pending,
    PartiallyAccepted,
    Accepted,
    Rejected,
    Cancelled
}
