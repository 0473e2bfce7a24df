/*
 * Describes one page of catalog sync output as immutable records: cursors, the required change
 * list, a required more-pages flag and optional stock levels.
 */
using Belrorel.Pos.Contracts.Inventory;

namespace Belrorel.Pos.Contracts.Sync;

public sealed record CatalogSyncResponse
{
    /// <summary>
    /// Stays v1 unless the sender sets it.
    /// </summary>
    public string Version { get; init; } = "v1";

    public required string Cursor { get; init; }

    public string? PreviousCursor { get; init; }

    public required IReadOnlyList<CatalogChange> Changes { get; init; }

    public required bool HasMore { get; init; }

    public string? NextCursor { get; init; }

    public IReadOnlyList<StockLevelDto>? StockLevels { get; init; }
}
