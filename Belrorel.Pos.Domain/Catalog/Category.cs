/*
 * Defines a merchant's product category. Categories can nest under a parent to form a tree and are
 * ordered by Position among their siblings.
 */
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Catalog;

public class Category
{
    public required CategoryId Id { get; init; }
    public required MerchantId MerchantId { get; init; }

    public required string Name { get; set; }
    /// <summary>
    /// Null marks a top-level category. Subcategories is the inverse side of this link.
    /// </summary>
    public CategoryId? ParentCategoryId { get; set; }
    public int Position { get; set; }
    public bool IsActive { get; set; } = true;

    public string? IconKey { get; set; }
    public string? ColorHex { get; set; }

    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Merchant Merchant { get; init; } = null!;
    public Category? ParentCategory { get; init; }
    public ICollection<Category> Subcategories { get; init; } = [];
    public ICollection<Product> Products { get; init; } = [];
}
