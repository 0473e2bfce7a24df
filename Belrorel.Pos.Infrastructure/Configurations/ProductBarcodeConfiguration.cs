/*
 * Stores product barcodes as case-insensitive text, sharing the column type constant declared in
 * ProductConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Catalog;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="ProductBarcode"/> — the "ProductBarcodes" table.
///
/// `Barcode` is stored as case-insensitive text. No uniqueness rule is applied to barcodes. All other property
/// mappings are EF's defaults off the entity shape.
/// </summary>
public sealed class ProductBarcodeConfiguration : IEntityTypeConfiguration<ProductBarcode>
{
    public void Configure(EntityTypeBuilder<ProductBarcode> builder)
    {
        // A barcode lookup can match more than one row, because equal barcodes that differ only in
        // case are treated as the same value.
        builder.Property(b => b.Barcode)
            .HasColumnType(ProductConfiguration.CaseInsensitiveText);
    }
}
