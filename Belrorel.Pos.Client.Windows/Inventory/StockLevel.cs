/*
 * Stores the on-hand quantity for each product variant in EF Core, keyed by VariantId. IsLow is
 * computed in memory and excluded from mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Inventory;

/// <summary>Current on-hand quantity per variant.</summary>
public sealed class StockLevel
{
    public required ProductVariantId VariantId { get; init; }

    public int OnHand { get; set; }

    /// <summary>Item-level threshold at or below which the item is low stock. Null is treated as zero.</summary>
    public int? LowStockThreshold { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// With OnHand 3 and threshold 5, the item is low. With a null threshold, OnHand 0 is low and
    /// OnHand 1 is not.
    /// </summary>
    public bool IsLow => OnHand <= (LowStockThreshold ?? 0);
}

public sealed class StockLevelConfiguration : IEntityTypeConfiguration<StockLevel>
{
    public void Configure(EntityTypeBuilder<StockLevel> builder)
    {
        builder.HasKey(s => s.VariantId);
        // IsLow has no column because it is derived from other properties.
        builder.Ignore(s => s.IsLow);
    }
}
