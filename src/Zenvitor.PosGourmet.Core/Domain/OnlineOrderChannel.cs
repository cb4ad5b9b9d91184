/*
 * Who placed an online order, with Unknown as the fallback.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public enum OnlineOrderChannel
{
    Customer,
    Waiter,
    Employee,
    Unknown
}
