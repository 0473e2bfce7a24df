/*
 * Models quick-key pages and their tiles as server-only till data, with QuickKeyRules holding the
 * limits and palette that callers check against. A QuickKeyPage holds its QuickKey rows through
 * Keys, and each key points back through PageId and Page. The context cascades deletes from a page
 * to its keys. Slot, Color, Label and the page Name are plain values here, so these classes
 * enforce none of the limits themselves.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Infrastructure.ServerTill;

/// <summary>
/// A quick-key page: a named page of tiles with an explicit order, one row
/// per page and one row per key.
/// </summary>
public class QuickKeyPage
{
    public required QuickKeyPageId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required LocationId LocationId { get; init; }

    public required string Name { get; set; }

    /// <summary>Explicit order of the page among its location's pages.</summary>
    public required int Position { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }

    public ICollection<QuickKey> Keys { get; init; } = new List<QuickKey>();
}

/// <summary>
/// One tile on a quick-key page.
/// </summary>
public class QuickKey
{
    public required QuickKeyId Id { get; init; }
    public required QuickKeyPageId PageId { get; init; }

    /// <summary>Position of the tile on a 5 columns × 4 rows page.</summary>
    public required int Slot { get; set; }

    /// <summary>The product the key sells.</summary>
    public required ProductId ProductId { get; set; }

    public ProductVariantId? VariantId { get; set; }

    /// <summary>The key's face text. Null renders as the product's
    /// name.</summary>
    public string? Label { get; set; }

    /// <summary>One of the palette colours, by name.</summary>
    public required string Color { get; set; }

    public QuickKeyPage Page { get; init; } = default!;
}

/// <summary>The quick-key palette and the structure limits.</summary>
public static class QuickKeyRules
{
    public const int Columns = 5;
    public const int Rows = 4;
    /// <summary>
    /// Equals Columns × Rows, 5 × 4 = 20. Changing either grid constant does not change this value.
    /// </summary>
    public const int SlotsPerPage = 20;
    public const int MaxPages = 10;
    public const int MaxPageNameLength = 30;
    public const int MaxLabelLength = 24;
    /// <summary>
    /// DefaultColor is one of the Palette keys. A key's Color stores the palette name, not its hex
    /// value.
    /// </summary>
    public const string DefaultColor = "gray";

    /// <summary>Palette name → hex.</summary>
    public static readonly IReadOnlyDictionary<string, string> Palette = new Dictionary<string, string>
    {
        ["gray"] = "#6B7280",
        ["red"] = "#DC2626",
        ["orange"] = "#EA580C",
        ["amber"] = "#D97706",
        ["green"] = "#16A34A",
        ["teal"] = "#0D9488",
        ["blue"] = "#2563EB",
        ["indigo"] = "#4F46E5",
        ["purple"] = "#9333EA",
        ["pink"] = "#DB2777"
    };
}
