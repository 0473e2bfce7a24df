/*
 * Outbox delivery states. Pending is 0, so it is also this enum's default value.
 */
namespace Belrorel.Pos.Domain.Common;

public enum SyncStatus
{
    Pending = 0,
    InProgress = 1,
    Synced = 2,
    Failed = 3,
    DeadLetter = 4,
}
