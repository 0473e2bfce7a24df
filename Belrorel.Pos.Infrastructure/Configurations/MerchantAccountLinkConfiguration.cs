/*
 * Stores the link from a merchant to an external account id in a length-capped column, with a
 * unique index that only covers rows where the id is set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="Merchant"/>'s Belrorel account id: short, bounded, and unique across merchants (each POS
/// merchant is linked to at most one Belrorel account). The unique index is partial — only linked merchants carry a
/// value — so any number of unlinked merchants can coexist.
/// </summary>
public sealed class MerchantAccountLinkConfiguration : IEntityTypeConfiguration<Merchant>
{
    public void Configure(EntityTypeBuilder<Merchant> builder)
    {
        builder.Property(m => m.BelrorelAccountId).HasMaxLength(64);
        // The filter is raw SQL with a quoted column name, so renaming the property or column
        // means editing this string too. NULL rows fall outside the index.
        builder.HasIndex(m => m.BelrorelAccountId)
            .IsUnique()
            .HasFilter("\"BelrorelAccountId\" IS NOT NULL");
    }
}
