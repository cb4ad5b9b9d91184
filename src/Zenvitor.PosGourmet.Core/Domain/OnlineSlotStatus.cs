/*
 * Online slot states: awaiting synchronization, open, cancelled or expired.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public enum OnlineSlotStatus
{
    PendingSynchronization,
    Open,
    Cancelled,
    Expired
}
