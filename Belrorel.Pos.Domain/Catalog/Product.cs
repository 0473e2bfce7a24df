/*
 * Defines a merchant's sellable catalog item: name, base SKU and price, type, inventory flag, tax
 * class, category and external accounting ID, plus variants, images and bundle component rows. A
 * variant sells at its PriceOverride when that is set and at this BasePrice otherwise.
 * BundleComponents rows belong only to products whose Type is Bundle.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Tax;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Catalog;

public class Product
{
    public required ProductId Id { get; init; }
    public required MerchantId MerchantId { get; init; }

    public required string Name { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// The parent product's base SKU. For simple products with no variants
    /// this is the customer-facing SKU. For variant products, each
    /// ProductVariant has its own SKU; this is shared as a prefix.
    /// </summary>
    public required string Sku { get; set; }

    /// <summary>
    /// Default price for simple products and the fallback default for
    /// variants that don't override it. ProductVariant.PriceOverride
    /// takes precedence on a per-variant basis.
    /// </summary>
    public required Money BasePrice { get; set; }
    /// <summary>
    /// A bundle's price comes from BasePrice, not from its components. For example, components
    /// worth 10.00 and 8.00 can be sold together as a 15.00 bundle.
    /// </summary>
    public required ProductType Type { get; set; }

    public bool TrackInventory { get; set; }
    public bool IsActive { get; set; } = true;

    public TaxClassId? TaxClassId { get; set; }
    public CategoryId? CategoryId { get; set; }

    public string? BooksOnlineProductId { get; set; }

    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Merchant Merchant { get; init; } = null!;
    public Category? Category { get; init; }
    public TaxClass? TaxClass { get; init; }
    public ICollection<ProductVariant> Variants { get; init; } = [];
    public ICollection<ProductImage> Images { get; init; } = [];
    public ICollection<BundleComponent> BundleComponents { get; init; } = [];
}
