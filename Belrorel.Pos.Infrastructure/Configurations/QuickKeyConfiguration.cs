/*
 * Maps quick-key grid slots to the QuickKeys table. It caps label and color lengths, allows each
 * page-and-slot position once, and links each key to a required product and an optional variant.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Infrastructure.ServerTill;

namespace Belrorel.Pos.Infrastructure.Configurations;

public sealed class QuickKeyConfiguration : IEntityTypeConfiguration<QuickKey>
{
    public void Configure(EntityTypeBuilder<QuickKey> builder)
    {
        builder.ToTable("QuickKeys");
        builder.HasKey(k => k.Id);
        builder.Property(k => k.Label).HasMaxLength(QuickKeyRules.MaxLabelLength);
        builder.Property(k => k.Color).HasMaxLength(16);

        // A second key saved to a page and slot that is already taken is rejected by the database.
        builder.HasIndex(k => new { k.PageId, k.Slot })
            .IsUnique();

        builder.HasOne<Product>()
            .WithMany()
            .HasForeignKey(k => k.ProductId);
        builder.HasOne<ProductVariant>()
            .WithMany()
            .HasForeignKey(k => k.VariantId)
            .IsRequired(false);
    }
}
