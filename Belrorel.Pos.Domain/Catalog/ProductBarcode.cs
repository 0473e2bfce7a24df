/*
 * Attaches one scannable code of a stated symbology to a product variant. IsPrimary marks the
 * preferred code among several.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Catalog;

public class ProductBarcode
{
    public required ProductBarcodeId Id { get; init; }
    public required ProductVariantId VariantId { get; init; }
    public required string Barcode { get; set; }
    public required BarcodeSymbology Symbology { get; set; }
    public bool IsPrimary { get; set; }
    public required DateTimeOffset CreatedAt { get; init; }

    public ProductVariant Variant { get; init; } = null!;
}
