/*
 * Each row records one change to a merchant's catalog: the kind of entity, the entity's id as raw
 * bytes, the operation and when it happened. Every property is init-only, so a row is never edited
 * once built. Sequence, not OccurredAt, is the database-assigned ordering value for the feed.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sync;

/// <summary>
/// Doc 3A.1: one append-only row per catalog mutation. The sync-pull feed IS a read
/// of this table; backend/sync-pull-reliability.md carries the hardened design. The table is
/// declared nondurable and owns its own lifecycle (doc 3A §5 'sync') — there is no
/// tombstone here (the old drifted DbContext's CatalogChangeLog.Catalog_DeletedMarker);
/// deletions of versioned rows are hard-deletes and stay in the log like any other change.
/// </summary>
public class CatalogChangeLog
{
    /// <summary>
    /// Id names the row itself and is independent of Sequence, which only the database assigns.
    /// </summary>
    public required CatalogChangeLogId Id { get; init; }
    public required MerchantId MerchantId { get; init; }

    // BIGSERIAL, assigned by the DB on insert (doc 3B §9 feed rules) — init-only,
    // populated on read.
    public required long Sequence { get; init; }

    public required CatalogEntityType EntityType { get; init; }

    /// <summary>uuid_v7 of the affected entity.</summary>
    public required byte[] EntityId { get; init; }

    /// <summary>
    /// Read together with EntityType and EntityId to say which entity changed and how.
    /// </summary>
    public required CatalogChangeOperation Operation { get; init; }
    public required DateTimeOffset OccurredAt { get; init; }
}
