/*
 * Phases a catalog sync can be in: idle, snapshotting, fetching a delta, or failed.
 */
namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>Catalog-sync progress.</summary>
public enum CatalogSyncPhase
{
    Idle,
    Snapshotting,
    FetchingDelta,
    Failed,
}
