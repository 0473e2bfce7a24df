/*
 * Links a bundle product to each variant it contains, with a unit count for each. Only Quantity
 * can change after creation. The two link ends are init-only, so swapping a component means
 * replacing the row.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Catalog;

/// <summary>
/// A component within a Bundle-type Product. Each row links a bundle
/// (parent product, must have Type=Bundle) to a sellable component
/// (variant). Quantity sets how many of the component make up one bundle
/// unit.
///
/// The bundle's BasePrice is set independently — components are NOT
/// summed. This lets the merchant discount the bundle vs. buying
/// components separately, which is the entire value proposition of a
/// bundle.
///
/// (POS SPEC §3.2, §3.5)
/// </summary>
public class BundleComponent
{
    public required BundleComponentId Id { get; init; }
    public required ProductId BundleProductId { get; init; }
    /// <summary>
    /// A row with Quantity 3 means one bundle sale moves three units of this variant, and two
    /// bundles move six.
    /// </summary>
    public required ProductVariantId ComponentVariantId { get; init; }

    /// <summary>
    /// How many units of this component are in one bundle. Defaults to 1.
    /// When a bundle is sold, StockMovement rows are written for each
    /// component scaled by Quantity.
    /// </summary>
    public int Quantity { get; set; } = 1;

    public required DateTimeOffset CreatedAt { get; init; }

    public Product BundleProduct { get; init; } = null!;
    public ProductVariant ComponentVariant { get; init; } = null!;
}
