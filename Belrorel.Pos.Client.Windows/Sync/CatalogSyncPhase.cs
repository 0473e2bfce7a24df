/*
 * Phases a catalog sync can be in: idle, snapshotting, fetching a delta, or failed; Applied is
 * raised after a page or stock refresh that changed something, so screens reload.
 */
namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>Catalog-sync progress.</summary>
public enum CatalogSyncPhase
{
    Idle,
    Snapshotting,
    FetchingDelta,
    Failed,
    Applied,
}
