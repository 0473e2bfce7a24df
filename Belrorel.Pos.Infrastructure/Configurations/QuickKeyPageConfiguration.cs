/*
 * Maps quick-key pages to their own table with a length-capped name. Pages are indexed for
 * per-location ordering and linked to their merchant and location. Each page has a two-way
 * relationship with the keys it holds.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Infrastructure.ServerTill;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for the store-configuration entity <see cref="QuickKeyPage"/>. `Name` is the merchant-chosen page
/// label, bounded to 30 characters. Pages are indexed by <c>(LocationId, Position)</c> for ordered per-location reads,
/// and own their keys through the <c>Keys</c> collection.
/// </summary>
public sealed class QuickKeyPageConfiguration : IEntityTypeConfiguration<QuickKeyPage>
{
    public void Configure(EntityTypeBuilder<QuickKeyPage> builder)
    {
        builder.ToTable("QuickKeyPages");
        builder.HasKey(p => p.Id);

        builder.Property(p => p.Name).HasMaxLength(QuickKeyRules.MaxPageNameLength);
        // Not unique, so two pages at one location may share a Position value. The index serves
        // filtering by location and ordering by position.
        builder.HasIndex(p => new { p.LocationId, p.Position });

        builder.HasOne<Merchant>().WithMany().HasForeignKey(p => p.MerchantId);
        builder.HasOne<Location>().WithMany().HasForeignKey(p => p.LocationId);
        // Unlike the other links in this mapping, this one has navigations on both sides,
        // page.Keys and key.Page, joined through PageId.
        builder.HasMany(p => p.Keys).WithOne(k => k.Page).HasForeignKey(k => k.PageId);
    }
}
