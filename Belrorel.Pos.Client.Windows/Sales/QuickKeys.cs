/*
 * Turns the till's stored Quick Keys layout JSON into pages of fixed-size tile grids for the
 * cashier screen. Parse reads the JSON into a snapshot. Build then orders the pages, fills each
 * one with empty tiles, and replaces the tiles whose key resolves through Tile against the
 * caller's active products, their variants and the open-price set. Nothing here reads the database
 * or keeps state between calls, so the caller passes the catalog maps in each time. ColorFor maps
 * a key's chosen colour to the hex string its tile is painted with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sales
{
    /// <summary>
    /// One tile on a page of the cashier's Quick Keys grid. The grid always has a fixed number of slots – populated
    /// from the layout where there is a key there, empty otherwise – so the layout reads the same way it was drawn.
    /// </summary>
    public sealed record QuickKeyTile(
        int Slot,
        string Label,
        string PriceText,
        string Background,
        string Foreground,
        Product? Product,
        ProductVariant? Variant,
        bool PicksVariant)
    {
        /// <summary>
        /// A tile is empty exactly when it has no product; Tile always passes one, so only tiles
        /// made by Empty report IsEmpty.
        /// </summary>
        public bool IsEmpty => Product == null;

        /// <summary>
        /// An empty tile has no text and transparent colours, so an unused slot draws as a gap and
        /// the other keys stay where the owner placed them.
        /// </summary>
        public static QuickKeyTile Empty(int slot) => new(slot, string.Empty, string.Empty, "Transparent", "Transparent", null, null, false);
    }

    /// <summary>
    /// Reads and resolves the cashier's Quick Keys layout.
    ///
    /// <para>
    /// The layout is kept on the till as JSON. This resolver is pure: it turns the layout plus the catalog the till
    /// already has into the tiles to draw, without reading the database.
    /// </para>
    /// </summary>
    public static class QuickKeys
    {
        public const int Columns = 5;
        public const int Rows = 4;
        /// <summary>
        /// Five by four gives twenty slots per page; a key's slot must be 0 to 19 to be placed, and
        /// this count also sizes every page's tile array in Build.
        /// </summary>
        public const int SlotsPerPage = Columns * Rows;

        /// <summary>
        /// The card colours an owner can pick by name. Keeping a fixed palette means a key always reads the same way
        /// across registers.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Palette = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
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
            ["pink"] = "#DB2777",
        };

        /// <summary>The colour to paint a key in: a known palette name, or the custom hex if that is all there is.</summary>
        public static string ColorFor(string name, string? hex)
        {
            // The palette ignores case, so "Blue" and "BLUE" both find the blue entry; a null name
            // skips the lookup and goes straight to the hex check.
            if (name != null && Palette.TryGetValue(name, out var known))
            {
                return known;
            }
            // A name we do not recognise still paints sensibly if it carries a hex.
            return hex is { Length: 7 } && hex[0] == '#' ? hex! : Palette["gray"];
        }

        /// <summary>
        /// Parses the stored JSON, or <c>null</c> when there is none. A blob we cannot read is treated as no layout
        /// rather than an error.
        /// </summary>
        public static QuickKeyLayoutSnapshot? Parse(string json)
        {
            // Null, empty or whitespace-only text means no layout has been stored yet.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                // Parse and Serialize share OutboxJson.Options, so a layout written by Serialize
                // reads back under the same settings; a JSON null literal also comes back as null.
                return JsonSerializer.Deserialize<QuickKeyLayoutSnapshot>(json, OutboxJson.Options);
            }
            catch (JsonException)
            {
                // Malformed JSON ends here as the same null as no layout, and Build then turns
                // that null into no pages.
                return null;
            }
        }

        public static string Serialize(QuickKeyLayoutSnapshot layout) => JsonSerializer.Serialize(layout, OutboxJson.Options);

        /// <summary>
        /// Resolves the layout into drawable pages, dropping any key that no longer points at something sellable. A
        /// stale key shows as an empty tile rather than a product the cashier would only have to reject.
        /// </summary>
        public static IReadOnlyList<QuickKeyPageDisplay> Build(
            QuickKeyLayoutSnapshot? layout,
            IReadOnlyDictionary<ProductId, Product> activeProducts,
            IReadOnlyDictionary<ProductId, IReadOnlyList<ProductVariant>> variantsByProduct,
            IReadOnlySet<ProductId> openPrice,
            string? selectedPageId = null)
        {
            var pages = layout?.Pages;
            // A null layout, a null page list and an empty page list all yield an empty array,
            // never null.
            if (pages is not { Count: > 0 })
            {
                return Array.Empty<QuickKeyPageDisplay>();
            }

            // Pages appear in Position order, not JSON order; OrderBy is stable, so pages with
            // equal positions keep their stored order.
            var ordered = pages.OrderBy(p => p.Position).ToList();
            // Only honour the remembered page while it is still there: an unknown id otherwise strands the display
            // on nothing.
            var chosen = ordered.Any(p => p.Id == selectedPageId) ? selectedPageId : ordered[0].Id;

            var display = new List<QuickKeyPageDisplay>(ordered.Count);
            foreach (var page in ordered)
            {
                // Each page starts as twenty empty tiles indexed by slot, so tiles[n] is slot n
                // and any slot without a resolved key stays a gap.
                var tiles = Enumerable.Range(0, SlotsPerPage).Select(QuickKeyTile.Empty).ToArray();
                // A page with a null key list is shown fully empty. When two keys name the same
                // slot, the later key that resolves overwrites the earlier one.
                foreach (var key in page.Keys ?? Array.Empty<QuickKeySnapshot>())
                {
                    if (key.Slot < 0 || key.Slot >= SlotsPerPage)
                    {
                        continue; // a slot this grid cannot place
                    }
                    // Tile returns null for a key it cannot sell, and the slot then keeps its
                    // empty tile.
                    var tile = Tile(key, activeProducts, variantsByProduct, openPrice);
                    if (tile != null)
                    {
                        tiles[key.Slot] = tile;
                    }
                }
                // IsSelected is set on the page whose id equals chosen: the remembered page when it
                // still exists, otherwise the lowest-Position page.
                display.Add(new QuickKeyPageDisplay(page.Id, page.Name, tiles, IsSelected: page.Id == chosen));
            }
            return display;
        }

        /// <summary>
        /// Returns null when the product id does not parse, the product is not in the active map,
        /// it has no variant list or an empty one, or a pinned variant id does not parse or is no
        /// longer among the variants.
        /// </summary>
        private static QuickKeyTile? Tile(
            QuickKeySnapshot key,
            IReadOnlyDictionary<ProductId, Product> activeProducts,
            IReadOnlyDictionary<ProductId, IReadOnlyList<ProductVariant>> variantsByProduct,
            IReadOnlySet<ProductId> openPrice)
        {
            if (!ProductId.TryParse(key.ProductId, out var productId)
                || !activeProducts.TryGetValue(productId, out var product)
                || !variantsByProduct.TryGetValue(productId, out var variants)
                || variants.Count == 0)
            {
                return null; // unknown or no longer sellable
            }

            // A pinned variant that has gone is treated like a missing product – an empty tile – rather than
            // silently selling a different size at an unrequested price. Left unpinned on a product with several
            // variants, tapping the key asks which one.
            ProductVariant? variant;
            var picksVariant = false;
            // There are three cases. A pinned variant id must match one of the variants. An
            // unpinned product with exactly one variant uses it. An unpinned product with several
            // variants leaves variant null and sets picksVariant.
            if (key.VariantId != null)
            {
                if (!ProductVariantId.TryParse(key.VariantId, out var variantId))
                {
                    return null;
                }
                variant = variants.FirstOrDefault(v => v.Id == variantId);
                if (variant == null)
                {
                    return null;
                }
            }
            else if (variants.Count == 1)
            {
                variant = variants[0];
            }
            else
            {
                variant = null;
                picksVariant = true;
            }

            string priceText;
            // An open-price product shows the prompt even when a variant is pinned, so this check
            // comes before either price case.
            if (openPrice.Contains(productId))
            {
                // There is no single price to show on a button the cashier taps to type one.
                priceText = "Enter price";
            }
            else if (variant == null)
            {
                // Shows the lowest effective price across the variants, each using its own
                // override or else the product's base price. For example, one variant overridden
                // to 450 and one with no override on a base of 300 minor units gives "from"
                // followed by the 300 amount.
                priceText = $"from {variants.Select(v => v.PriceOverride ?? product.BasePrice).MinBy(m => m.MinorUnits)}";
            }
            else
            {
                priceText = (variant.PriceOverride ?? product.BasePrice).ToString();
            }

            var label = string.IsNullOrWhiteSpace(key.Label) ? product.Name : key.Label!;
            // A filled tile always has a white foreground; its background comes from ColorFor, and
            // a blank or whitespace label falls back to the product name.
            return new QuickKeyTile(key.Slot, label, priceText, ColorFor(key.Color, key.ColorHex), "#FFFFFF", product, variant, picksVariant);
        }
    }
}
