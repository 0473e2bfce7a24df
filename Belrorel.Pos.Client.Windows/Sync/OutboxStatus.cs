/*
 * Lifecycle states of an outbox row; explicit numbers keep each state's integer value fixed even
 * if members are reordered.
 */
namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>Outbox row lifecycle.</summary>
public enum OutboxStatus
{
    Pending = 0,
    InProgress = 1,
    Synced = 2,
    Failed = 3,
    DeadLetter = 4,
}
