/*
 * Result of a stock read: controlled, not controlled, or unavailable.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public enum OnlineOrderStockReadStatus
{
    Controlled,
    NotControlled,
    Unavailable
}
