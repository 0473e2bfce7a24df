/*
 * Maps stock rows for each location and variant, using PostgreSQL's xmin as the optimistic
 * concurrency token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Inventory;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// Replaces RowVersion with a concurrency token mapped to PostgreSQL's xmin
/// system column.
/// </summary>
public sealed class InventoryConfiguration : IEntityTypeConfiguration<Domain.Inventory.Inventory>
{
    public const string Version = "xmin";
    public void Configure(EntityTypeBuilder<Domain.Inventory.Inventory> builder)
    {
        builder.Ignore(i => i.RowVersion);

        // As a row version, the original xmin goes into each UPDATE's WHERE clause, and EF throws
        // DbUpdateConcurrencyException when no row matches.
        builder.Property<uint>(Version).IsRowVersion();     

        // Allows only one stock row per location and variant.
        builder.HasIndex(i => new { i.LocationId, i.VariantId })
            .IsUnique();
    }
}
