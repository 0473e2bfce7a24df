/*
 * Drives the till's sale screen. LoadCatalogAsync reads active products, variants, barcodes,
 * stock, categories and open-price rules from the local store, builds catalogue items from them,
 * and fills the shared fields that filtering and scanning read. ApplyFilter rebuilds the visible
 * Catalog from those lists using the selected category and the search text. SubmitSearch resolves
 * a typed or scanned code through _byCode and passes any hit to AddToCart, which picks a variant,
 * merges or adds a basket line and warns about stock. The quantity, removal and discount commands
 * each return early when IsCartLocked is true, otherwise change _builder, then call RefreshCart.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

public partial class SaleViewModel : ObservableObject, IActivatable, IDisposable
{
    private async Task LoadCatalogAsync()
    {
        var products = await _context.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .ToListAsync();
        var variants = await _context.ProductVariants.AsNoTracking()
            .Where(v => v.IsActive)
            .OrderBy(v => v.Position)
            .ToListAsync();
        var barcodes = await _context.Set<ProductBarcode>().AsNoTracking().ToListAsync();
        // Stock rows are keyed by variant id, so ToDictionaryAsync throws if two rows share a
        // VariantId; a variant with no row gets null stock below.
        var stock = await _context.StockLevels.AsNoTracking().ToDictionaryAsync(n => n.VariantId);
        var categories = await _context.Set<Category>().AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Position)
            .ThenBy(c => c.Name)
            .ToListAsync();
        var openPrice = await _context.OpenPriceProducts.AsNoTracking().ToDictionaryAsync(p => p.ProductId);
        _openPrice = openPrice;

        var quickKeyLayoutJson = await TillSetting.GetAsync(_context, "quickkeys.layout");
        _quickKeyLayout = QuickKeys.Parse(quickKeyLayoutJson);

        var lastSync = await TillSetting.GetTimeAsync(_context, "catalog.syncedAt");
        StaleCatalogText = StaleCatalogMessage(lastSync, DateTimeOffset.UtcNow);

        var productById = products.ToDictionary(p => p.Id);
        var items = new List<CatalogItem>();
        var productItems = new List<CatalogItem>();
        // GroupBy keeps the Position order of the query above, so within each product
        // variantItems[0] is the lowest-Position variant.
        foreach (var group in variants.GroupBy(v => v.ProductId))
        {
            // Variants whose product is inactive or missing get no catalogue item, so they can't
            // be browsed, searched or scanned.
            if (!productById.TryGetValue(group.Key, out var product))
            {
                continue;
            }

            // Only a product with two or more active variants gets variant-suffixed names and a
            // separate tile; for example, "Tee — Blue / M".
            var varying = group.Count() > 1;
            var open = openPrice.GetValueOrDefault(product.Id);
            var variantItems = new List<CatalogItem>();

            foreach (var variant in group)
            {
                var name = varying ? $"{product.Name} — {VariantLabel(variant)}" : product.Name;
                // An open-price product shows "Enter price" instead of an amount; otherwise the
                // variant's override price is used, falling back to the product's base price.
                variantItems.Add(new CatalogItem(product, variant, name,
                    open != null ? "Enter price" : FormatMoney(variant.PriceOverride ?? product.BasePrice),
                    stock.GetValueOrDefault(variant.Id), open));
            }

            items.AddRange(variantItems);
            // A single-variant product's tile is the same object as its variant item, so browsing
            // and searching show that one item.
            productItems.Add(varying ? ProductTile(product, variantItems, open) : variantItems[0]);
        }

        // Both lists are sorted by name, case-insensitively, in the current culture; this order is
        // the order ApplyFilter shows them in.
        items.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
        productItems.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
        _productItems = productItems;
        var byVariant = items.ToDictionary(i => i.Variant.Id);

        var byCode = new Dictionary<string, CatalogItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // TryAdd keeps the first item in sorted order when two variants share a SKU, ignoring
            // case.
            byCode.TryAdd(item.Variant.Sku, item);
        }

        // A barcode wins over a SKU when both claim the same code.
        foreach (var barcode in barcodes)
        {
            // Barcodes for variants that got no catalogue item are skipped.
            if (byVariant.TryGetValue(barcode.VariantId, out var item))
            {
                byCode[barcode.Barcode] = item;
            }
        }

        _allItems = items;
        _byCode = byCode;
        _activeProducts = productById;
        _activeVariants = variants.GroupBy(v => v.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ProductVariant>)g.OrderBy(v => v.Position).ToList());
        BuildQuickKeys();
        // The selection is read before Categories is cleared, so it can be re-marked on the
        // rebuilt chips.
        var selected = SelectedCategoryId;
        Categories.Clear();
        Categories.Add(new CategoryChip(null, "All", selected == null));
        // Only categories holding at least one loaded item get a chip, after the "All" chip.
        foreach (var category in categories.Where(c => items.Any(i => i.Product.CategoryId == c.Id)))
        {
            Categories.Add(new CategoryChip(category.Id, category.Name, category.Id == selected));
        }

        // A selected category that lost its chip on reload falls back to All, so the filter can't
        // hide everything.
        if (selected is { } chosen && Categories.All(c => c.Id != chosen))
        {
            SelectedCategoryId = null;
        }

        ApplyFilter();
    }

    /// <summary>
    /// A product with several variants as one tile, priced as a range and with no stock of its own.
    /// </summary>
    private static CatalogItem ProductTile(Product product, IReadOnlyList<CatalogItem> variantItems, OpenPriceProduct? open)
    {
        // The list pattern needs at least two prices, which a tile always has. Prices 8.00, 5.00
        // and 5.00 sort to low 5.00 and high 8.00 and show "5.00 – 8.00"; if all are equal, a
        // single price is shown.
        var display = open != null
            ? "Enter price"
            : variantItems.Select(i => i.Variant.PriceOverride ?? product.BasePrice).OrderBy(m => m.MinorUnits).ToList() is [var low, .., var high]
                && low != high
                    ? $"{FormatMoney(low)} – {FormatMoney(high)}"
                    : FormatMoney(variantItems[0].Variant.PriceOverride ?? product.BasePrice);
        // Stock is null, so adding the tile itself never raises a stock warning. AddToCart treats
        // Variants with more than one entry as "ask for a variant".
        return new CatalogItem(product, variantItems[0].Variant, product.Name, display, Stock: null, OpenPrice: open,
            Variants: variantItems);
    }

    /// <summary>A variant's options spelled out: blue / medium, not the SKU.</summary>
    private static string VariantLabel(ProductVariant variant)
    {
        // Option JSON is expected to be an object of string values; for example,
        // {"Colour":"Blue","Size":"M"} gives "Blue / M". Malformed JSON, non-string values, an
        // empty object or a JSON null all fall back to the SKU.
        if (!string.IsNullOrEmpty(variant.OptionValuesJson))
        {
            try
            {
                var options = JsonSerializer.Deserialize<Dictionary<string, string>>(variant.OptionValuesJson);
                if (options is { Count: > 0 })
                {
                    return string.Join(" / ", options.Values);
                }
            }
            catch (JsonException)
            {
                // Fall through to the SKU.
            }
        }

        return variant.Sku;
    }

    private void ApplyFilter()
    {
        // Trimming makes whitespace-only text count as browsing rather than searching.
        var search = SearchText.Trim();
        var category = SelectedCategoryId;

        Catalog.Clear();
        // Searching looks through every variant; browsing shows one tile per product.
        foreach (var item in search.Length > 0 ? _allItems : _productItems)
        {
            // The category filter applies in both browsing and search mode.
            if (category is { } wanted && item.Product.CategoryId != wanted)
            {
                continue;
            }

            // Names are matched in the current culture and SKUs ordinally, both ignoring case.
            // Barcodes aren't matched here; SubmitSearch looks them up through _byCode.
            if (search.Length > 0 &&
                !item.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase) &&
                !item.Variant.Sku.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Catalog.Add(item);
        }
    }

    [RelayCommand]
    private void SelectCategory(CategoryChip? chip)
    {
        // A null chip selects All.
        SelectedCategoryId = chip?.Id;
        for (var i = 0; i < Categories.Count; i++)
        {
            var category = Categories[i];
            // Each chip is replaced with a copy, so the collection reports a change for every chip
            // whose selection flag is recomputed.
            Categories[i] = category with { IsSelected = category.Id == SelectedCategoryId };
        }

        ApplyFilter();
    }

    [RelayCommand]
    private void SubmitSearch()
    {
        var code = SearchText.Trim();
        if (code.Length == 0)
        {
            return;
        }

        // An exact SKU or barcode match wins; otherwise a Catalog holding exactly one item from
        // the last filter is taken as the choice.
        var hit = _byCode.GetValueOrDefault(code) ?? (Catalog.Count == 1 ? Catalog[0] : null);
        if (hit == null)
        {
            ScanMessage = Catalog.Count == 0 ? $"No item matches \"{code}\"." : "Several items match: tap one.";
            return;
        }

        // AddToCart can add nothing (a locked cart, a cancelled variant or price prompt), so the
        // units in the basket are compared before and after.
        var before = _builder.Lines.Sum(l => l.Quantity);
        AddToCart(hit);
        if (_builder.Lines.Sum(l => l.Quantity) == before)
        {
            return;
        }

        // The search text is cleared only after a successful add, so on a miss the cashier can
        // still correct it.
        SearchText = string.Empty;
        ScanMessage = $"Added {hit.DisplayName}.";
    }

    [RelayCommand]
    private void AddToCart(CatalogItem? item)
    {
        if (IsCartLocked() || item == null)
        {
            return;
        }

        // A product tile isn't a variant: ask for one. Tapping or scanning its own code adds that one.
        if (item.Variants is { Count: > 1 } variants)
        {
            // A null result means no variant was chosen, and nothing is added.
            var variant = PickVariant(item, variants);
            if (variant == null)
            {
                return;
            }

            item = variant;
        }

        // Open-price items always go through AddOpenPriceLine and never merge with an existing
        // line.
        if (item.OpenPrice is { } rule)
        {
            AddOpenPriceLine(item, rule);
            return;
        }

        var catalogPrice = item.Variant.PriceOverride ?? item.Product.BasePrice;
        // Only an untouched line at the catalog price takes another unit; every other line stays separate.
        var existing = _builder.Lines.FirstOrDefault(l =>
            l.VariantId == item.Variant.Id && l.Discount == null && l.PriceOverride == null &&
            !l.IsOpenPrice && !l.IsGiftCard && l.UnitPrice == catalogPrice);
        if (existing != null)
        {
            _builder.SetQuantity(existing.Id, existing.Quantity + 1);
        }
        else
        {
            _builder.AddLine(item.Product, item.Variant, 1);
        }

        if (item.Stock is { } stock)
        {
            // Units are counted across every line of this variant, including separate discounted
            // ones. With OnHand 2, a third unit shows "Only 2 … in stock"; with OnHand 0 or less,
            // it shows "out of stock"; when the basket is within stock, the warning is cleared.
            var inBasket = _builder.Lines.Where(l => l.VariantId == item.Variant.Id).Sum(l => l.Quantity);
            ScanMessage = inBasket > stock.OnHand
                ? stock.OnHand <= 0 ? $"{item.DisplayName} is out of stock." : $"Only {stock.OnHand} {item.DisplayName} in stock."
                : null;
        }

        RefreshCart();
    }

    [RelayCommand]
    private void RemoveFromCart(CartLineDisplay? line)
    {
        if (IsCartLocked() || line == null)
        {
            return;
        }

        VoidLine(line.Id);
        RefreshCart();
    }

    [RelayCommand]
    private void IncrementQuantity(CartLineDisplay? line)
    {
        if (IsCartLocked() || line == null)
        {
            return;
        }

        _builder.SetQuantity(line.Id, line.Quantity + 1);
        RefreshCart();
    }

    [RelayCommand]
    private void DecrementQuantity(CartLineDisplay? line)
    {
        if (IsCartLocked() || line == null)
        {
            return;
        }

        // Decrementing a line at quantity 1 voids the line rather than setting it to 0.
        if (line.Quantity <= 1)
        {
            VoidLine(line.Id);
        }
        else
        {
            _builder.SetQuantity(line.Id, line.Quantity - 1);
        }

        RefreshCart();
    }

    [RelayCommand]
    private void DiscountLine(CartLineDisplay? line)
    {
        if (IsCartLocked() || line == null)
        {
            return;
        }

        // The live builder line is looked up by id; if it's no longer in the basket, nothing
        // happens.
        var candidate = _builder.Lines.FirstOrDefault(l => l.Id == line.Id);
        if (candidate == null)
        {
            return;
        }

        if (candidate.IsGiftCard)
        {
            ParkMessage = "Gift cards can't be discounted.";
            return;
        }

        // The last argument tells the prompt whether the line already carries a discount.
        var decision = AskDiscount($"Discount {candidate.ProductNameSnapshot}", candidate.LineSubtotal, candidate.Discount != null);
        if (decision != null)
        {
            _builder.SetLineDiscount(candidate.Id, decision.Discount);
            // The first value LineAmounts returns, read after the discount is set, is the amount
            // audited as taken off.
            var amountOff = _builder.LineAmounts(candidate.Id).Item1;
            AuditDiscount(decision.Discount, amountOff.MinorUnits, candidate.ProductId);
            RefreshCart();
        }
    }

    [RelayCommand]
    private void DiscountOrder()
    {
        if (IsCartLocked() || _builder.IsEmpty)
        {
            return;
        }

        // The whole-sale discount is offered on the subtotal net of line discounts and of gift-card
        // lines, which SaleBuilder leaves out of it; for example, a 100.00 subtotal with 10.00 in
        // line discounts offers 90.00.
        var subtotal = _builder.Subtotal - new Money(_builder.Lines.Sum(l => l.IsGiftCard ? l.LineSubtotal.MinorUnits : l.Discount?.AmountOff(l.LineSubtotal).MinorUnits ?? 0), _builder.Subtotal.Currency);
        var decision = AskDiscount("Discount the whole sale", subtotal, _builder.OrderDiscount != null);
        if (decision != null)
        {
            _builder.SetOrderDiscount(decision.Discount);
            // A null discount in the decision is audited as 0 minor units off.
            AuditDiscount(decision.Discount, decision.Discount?.AmountOff(subtotal).MinorUnits ?? 0, null);
            RefreshCart();
        }
    }
}
