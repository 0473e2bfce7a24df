/*
 * Records one image of a product by blob URL and content hash, with its pixel size and its display
 * order among the product's images.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Catalog;

public class ProductImage
{
    public required ProductImageId Id { get; init; }
    public required ProductId ProductId { get; init; }

    /// <summary>
    /// Blob storage URL pointing to the actual binary in Azure Blob Storage.
    /// </summary>
    public required string BlobUrl { get; set; }

    /// <summary>
    /// SHA-256 hash of the blob contents. Used to detect when the bytes
    /// at the URL have changed so the device can re-sync (POS SPEC §3.2).
    /// </summary>
    public required string ContentHash { get; set; }

    /// <summary>
    /// Width and Height default to 0 when they are not set.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public int Position { get; set; }
    public required DateTimeOffset CreatedAt { get; init; }

    public Product Product { get; init; } = null!;
}
