/*
 * Holds the stock level of one product variant at one location. Alongside it are the quantity
 * reserved, an optional low-stock threshold and the time of the last count. Stock changes write
 * QuantityOnHand directly, so selling 3 with 2 on hand leaves -1. RowVersion lets concurrent
 * updates to the same row be detected.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Inventory;

/// <summary>
/// Maps to the 'inventory' table (doc 3A.3). The CLR type is qualified as
/// Belrorel.Pos.Domain.Inventory.Inventory at the DbSet site to avoid colliding with the namespace.
/// </summary>
public class Inventory
{
    public required InventoryId Id { get; init; }
    public required LocationId LocationId { get; init; }
    public required ProductVariantId VariantId { get; init; }

    /// <summary>May go negative (responsible system; doc 5F.8c) — mutations set it directly, no max(0,..) floor.</summary>
    public int QuantityOnHand { get; set; }

    /// <summary>Incremented/decremented by open train_session transactions (doc 5B.14).</summary>
    public int QuantityReserved { get; set; }

    /// <summary>
    /// Null when no low-stock threshold is set for this variant at this location.
    /// </summary>
    public int? LowStockThreshold { get; set; }
    public DateTimeOffset? LastCountedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>postgres xmin — concurrency bookkeeping only, not a domain column (doc 6 §8 rule 6). Never set by code; the host infrastructure project maps it as the concurrency token.</summary>
    public byte[] RowVersion { get; set; } = null!;
}
