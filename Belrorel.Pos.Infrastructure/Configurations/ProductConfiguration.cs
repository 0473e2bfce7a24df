/*
 * Shapes the product table. SKUs are compared without regard to case and must be unique within a
 * merchant. Three open-price columns exist only in the EF model, not on the Product class; code
 * reads and writes them by name, using the string constants here and EF's shadow-property access.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Catalog;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="Product"/> — the "Products" table the catalog screens and the barcode-scan lookup read.
///
/// SKU is stored as case-insensitive text and is unique per merchant, so the unique index is over
/// `(MerchantId, Sku)`.
///
/// The open-price columns are mapped as shadow properties rather than entity fields.
/// </summary>
public sealed class ProductConfiguration : IEntityTypeConfiguration<Product>
{
    /// <summary>
    /// Postgres column type for case-insensitive text, used for SKU and barcode columns.
    /// </summary>
    public const string CaseInsensitiveText = "citext";

    /// <summary>Column name for the "IsOpenPrice" flag on <see cref="Product"/>.</summary>
    public const string IsOpenPrice = "IsOpenPrice";
    /// <summary>Column name for the minimum allowed amount on an open-price <see cref="Product"/>.</summary>
    public const string OpenPriceMinMinor = "OpenPriceMinMinor";
    /// <summary>Column name for the maximum allowed amount on an open-price <see cref="Product"/>.</summary>
    public const string OpenPriceMaxMinor = "OpenPriceMaxMinor";

    public void Configure(EntityTypeBuilder<Product> builder)
    {
        builder.Property(p => p.Sku)
            .HasColumnType(CaseInsensitiveText);

        // Because Sku uses citext, "ab-1" and "AB-1" collide under this index for the same
        // merchant, while a different merchant may use either one.
        builder.HasIndex(p => new { p.MerchantId, p.Sku })
            .IsUnique();

        // Open-price columns as shadow properties; nullability follows the CLR type.
        builder.Property<bool>(IsOpenPrice);
        // The two bounds are nullable, so a product that is not open-price leaves them NULL. The
        // bool flag is non-nullable and is saved as false unless set.
        builder.Property<long?>(OpenPriceMinMinor);
        builder.Property<long?>(OpenPriceMaxMinor);
    }
}
