/*
 * Maps the one saved in-progress sale to its own table: an entity holding the serialized cart, the
 * run that wrote it and when it was written, and a configuration that pins the key to a value the
 * code supplies. Every save addresses the row at SingletonId, so the table holds at most one row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// The sale in progress, written shortly after each change to the cart. On a workstation whose
/// till application closes while a sale is on it, the next start can put that sale in front of
/// the cashier again — in a device where the local copy is the only copy until the connection
/// returns, losing it is not just an inconvenience: the items would have to be scanned again and
/// an order discount approved again.
/// One row, kept at a known identity: consecutive progressive saves from this workstation
/// overwrite one row rather than adding one a ship at a time.
/// </summary>
public sealed class CurrentSale
{
    /// <summary>The workstation's only row.</summary>
    public const int SingletonId = 1;

    /// <summary>
    /// The store sets this only to SingletonId. Because it is init-only, a loaded row keeps that
    /// identity while its other columns are overwritten.
    /// </summary>
    public required int Id { get; init; }

    /// <summary>The workstation run that saved the cart most recently, so a cart left behind is
    /// told from one mid-entry in the window before the launch greeting.</summary>
    public required Guid RunId { get; set; }

    /// <summary>The sale in progress, as <see cref="CurrentCart"/>.</summary>
    public required string CartJson { get; set; }

    /// <summary>When the cart last changed; the age a restored sale is prefaced with.</summary>
    public required DateTimeOffset SavedAt { get; set; }
}

public sealed class CurrentSaleConfiguration : IEntityTypeConfiguration<CurrentSale>
{
    public void Configure(EntityTypeBuilder<CurrentSale> builder)
    {
        // The table is named explicitly rather than following EF's convention of naming it after
        // the context's set.
        builder.ToTable("CurrentSale");
        builder.HasKey(s => s.Id);

        // One row that is kept rather than replaced, so each save updates that one row instead
        // of adding one a ship at a time.
        builder.Property(s => s.Id).ValueGeneratedNever();
    }
}
