/*
 * Defines one purchasable variant of a product, with its own SKU, an optional price override,
 * option values as JSON, barcodes and a display order. Price example: with a BasePrice of 20.00, a
 * variant whose PriceOverride is 22.00 sells at 22.00, and one whose override is null sells at
 * 20.00.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Catalog;

public class ProductVariant
{
    public required ProductVariantId Id { get; init; }
    public required ProductId ProductId { get; init; }

    /// <summary>
    /// Per-variant SKU. For a simple product that happens to have one
    /// "variant" (the parent product itself acts as the variant), this
    /// matches Product.Sku.
    /// </summary>
    public required string Sku { get; set; }

    /// <summary>
    /// If non-null, overrides Product.BasePrice for this variant. Null
    /// means fall back to the parent's BasePrice.
    /// </summary>
    public Money? PriceOverride { get; set; }

    /// <summary>
    /// Free-form JSON capturing the variant's option values, e.g.
    /// { "Size": "Large", "Color": "Black" }.
    /// </summary>
    public string? OptionValuesJson { get; set; }

    /// <summary>
    /// Defaults to true. An inactive variant stays linked to its product and its barcodes.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int Position { get; set; }
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Product Product { get; init; } = null!;
    public ICollection<ProductBarcode> Barcodes { get; init; } = [];
}
