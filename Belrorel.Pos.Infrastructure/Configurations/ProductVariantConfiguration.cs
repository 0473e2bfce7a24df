/*
 * Gives variant SKUs the same case-insensitive column type as product SKUs, reusing
 * ProductConfiguration's constant so both use the same type name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Catalog;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="ProductVariant"/> — the "ProductVariants" table.
///
/// `Sku` is stored as case-insensitive text (same as `Product.Sku`). No uniqueness rule is applied to variant SKUs.
/// All other property mappings are EF's defaults off the entity shape.
/// </summary>
public sealed class ProductVariantConfiguration : IEntityTypeConfiguration<ProductVariant>
{
    public void Configure(EntityTypeBuilder<ProductVariant> builder)
    {
        // With no unique index, two variants can carry the same SKU, and a lookup by SKU may
        // return several rows.
        builder.Property(v => v.Sku)
            .HasColumnType(ProductConfiguration.CaseInsensitiveText);
    }
}
