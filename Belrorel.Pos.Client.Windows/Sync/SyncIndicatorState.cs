/*
 * States the till bar can show to summarise connectivity and the sync queue.
 */
namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>The till-bar connectivity/queue summary.</summary>
public enum SyncIndicatorState
{
    OnlineSynced,
    Syncing,
    Pending,
    Offline,
    DeadLetter,
}
