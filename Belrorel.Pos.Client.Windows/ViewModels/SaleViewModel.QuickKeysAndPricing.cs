/*
 * Keeps the sale screen in step with the cart builder `_builder`. It also runs the quick-key pad
 * and handles till-priced lines, price changes, renames, restoring saved carts and gift card
 * sales. Each command that changes the cart changes `_builder` first and then calls RefreshCart.
 * RefreshCart rebuilds every display collection, recomputes the totals and pay flags, and saves
 * the current sale. The entry, variant and manager prompts are optional. When one is missing, the
 * command either returns quietly or leaves a message for the cashier. Shared state includes
 * `_builder`, `_held`, the selected quick-key page id and whether the pad has been shown yet.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Application.Identity;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

public partial class SaleViewModel
{
    /// <summary>
    /// Rebuilds the cart and tax rows from nothing, so no display row can outlive the builder line
    /// it came from. It ends by saving, so the saved sale always matches what was last shown.
    /// </summary>
    private void RefreshCart()
    {
        Cart.Clear();
        foreach (SaleCartLine line in _builder.Lines)
        {
            // The line total is shown net of its discount. For example, a 10.00 subtotal with a
            // 1.50 discount shows 8.50, and the discount column reads "−1.50" followed by " ·
            // reason" when a reason exists.
            Money discount = _builder.LineAmounts(line.Id).Discount;
            // A gift card line's quantity can't be changed from the row. Only open-price lines can
            // be renamed.
            Cart.Add(new CartLineDisplay(
                line.Id,
                line.ProductNameSnapshot,
                line.Quantity,
                FormatMoney(line.UnitPrice),
                FormatMoney(line.LineSubtotal - discount),
                discount.MinorUnits > 0 ? $"−{discount}" + (line.Discount?.Reason is null ? "" : $" · {line.Discount.Reason}") : null,
                PriceNote(line),
                CanChangeQuantity: !line.IsGiftCard,
                CanRename: line.IsOpenPrice && !line.IsGiftCard));
        }

        SubtotalText = FormatMoney(_builder.Subtotal);
        HasDiscount = _builder.DiscountTotal.MinorUnits > 0;
        DiscountText = HasDiscount ? $"−{_builder.DiscountTotal}" : string.Empty;
        TaxText = FormatMoney(_builder.TaxTotal);
        TaxLines.Clear();
        foreach (var (rule, amount) in _builder.TaxLines)
        {
            // Basis points divided by 100 give the percent. For example, 825 shows as "8.25%", and
            // the "0.##" format turns 600 into "6%" rather than "6.00%".
            TaxLines.Add(new TaxLineDisplay($"{rule.Name} ({rule.BasisPoints / 100m:0.##}%)", FormatMoney(amount)));
        }

        // When no rule produced a line, a single "Tax" row still carries the total, so the
        // breakdown is never empty.
        if (TaxLines.Count == 0)
        {
            TaxLines.Add(new TaxLineDisplay("Tax", FormatMoney(_builder.TaxTotal)));
        }

        TotalText = FormatMoney(_builder.Total);
        RefreshHeldDisplay();
        AmountDueText = FormatMoney(AmountDue);
        // The credit line appears once the return is applied, and says where any excess goes.
        ExchangeText = Exchange?.Describe();
        ExchangeCreditText = Exchange is null ? null : $"−{ExchangeApplied}";
        ExchangeExcessText = Exchange is not null && ExchangeExcess.MinorUnits > 0
            ? $"{ExchangeExcess} of the credit goes back in cash"
            : null;
        // HasExchange is raised here so bindings re-read it together with the three exchange texts
        // set just above.
        OnPropertyChanged(nameof(HasExchange));
        // Paying needs a non-empty cart and no sales block. Card payment is also refused in
        // training mode.
        CanPay = !_builder.IsEmpty && !SalesBlocked;

        CanPayCard = CanPay && !_session.IsTrainingMode;
        // The park message is cleared only once the cart has lines, so a note left after parking
        // survives the now-empty cart.
        if (!_builder.IsEmpty)
        {
            ParkMessage = null;
        }

        SaveCurrentSale();
    }

    private static string FormatMoney(Money money) => money.ToString();

    /// <summary>
    /// Regenerates the page list and the tiles of the selected page. The set of open-price product
    /// ids is passed to QuickKeys.Build alongside the layout and catalog.
    /// </summary>
    private void BuildQuickKeys()
    {
        IReadOnlyList<QuickKeyPageDisplay> pages = QuickKeys.Build(
            _quickKeyLayout,
            _activeProducts,
            _activeVariants,
            _openPrice.Keys.ToHashSet(),
            _selectedQuickKeyPageId);

        QuickKeyPages.Clear();
        foreach (QuickKeyPageDisplay page in pages)
        {
            QuickKeyPages.Add(page);
        }

        QuickKeyPageDisplay? selected = pages.FirstOrDefault(p => p.IsSelected);
        // Storing back the id that Build marked selected replaces a stale or null choice. When no
        // page is selected, the id becomes null and the tile list stays empty.
        _selectedQuickKeyPageId = selected?.Id;

        QuickKeyTiles.Clear();
        foreach (QuickKeyTile tile in selected?.Tiles ?? [])
        {
            QuickKeyTiles.Add(tile);
        }

        HasQuickKeys = pages.Count > 0;

        // An empty till shows the pad; once there's a cart the operator has asked for the
        // catalog (the layout button clears this), and their choice sticks until this visit ends.
        if (!HasQuickKeys)
        {
            // With no pages at all, the pad is forced off so the catalog is shown.
            ShowQuickKeys = false;
        }
        else if (!_quickKeysShownOnce)
        {
            // Only the first build that finds pages turns the pad on. Later rebuilds leave
            // ShowQuickKeys however the operator last set it.
            _quickKeysShownOnce = true;
            ShowQuickKeys = true;
        }
    }

    /// <summary>
    /// Picking a page also brings the pad back. The rebuild then marks that page selected and loads
    /// its tiles. A null page is ignored.
    /// </summary>
    [RelayCommand]
    private void SelectQuickKeyPage(QuickKeyPageDisplay? page)
    {
        if (page is null) return;
        _selectedQuickKeyPageId = page.Id;
        ShowQuickKeys = true;
        BuildQuickKeys();
    }

    /// <summary>Hides the pad so the catalog is what the cashier sees.</summary>
    [RelayCommand]
    private void ShowCatalog()
    {
        ShowQuickKeys = false;
        // The catalog list is re-filtered as it becomes visible again.
        ApplyFilter();
    }

    [RelayCommand]
    private void PressQuickKey(QuickKeyTile? tile)
    {
        // Empty tiles and presses while the cart is locked do nothing.
        if (tile is null || tile.IsEmpty || IsCartLocked()) return;

        if (tile.Variant is { } variant)
        {
            // A variant tile adds only that exact variant, and adds nothing if the variant isn't
            // in the loaded catalog.
            CatalogItem? exact = _allItems.FirstOrDefault(i => i.Variant.Id == variant.Id);
            if (exact is not null) AddToCart(exact);
        }
        else
        {
            // A product tile passes the first matching product entry to AddToCart, which may be
            // null when the product isn't loaded.
            AddToCart(_productItems.FirstOrDefault(i => i.Product.Id == tile.Product.Id));
        }
    }

    private CatalogItem? PickVariant(CatalogItem product, IReadOnlyList<CatalogItem> variants)
    {
        // Without a variant prompt, the cashier is told to search instead and nothing is picked.
        if (_variantPrompt is null)
        {
            ScanMessage = $"Search for the {product.Product.Name} you want.";
            return null;
        }

        var options = variants.Select(v => new VariantOption(v.Variant, VariantLabel(v.Variant), v.DisplayPrice, v.StockText)).ToList();
        VariantOption? chosen = _variantPrompt.Ask(product.Product.Name, options);
        // The chosen option is mapped back to its catalog entry by variant id. A cancelled prompt
        // returns null.
        return chosen is null ? null : variants.FirstOrDefault(v => v.Variant.Id == chosen.Variant.Id);
    }

    internal static string? StaleCatalogMessage(DateTimeOffset? syncedAt, DateTimeOffset now)
    {
        // Returns no message when the catalog has never synced or is younger than
        // StaleCatalogAfter.
        if (syncedAt is null || now - syncedAt.Value < SalePriceRules.StaleCatalogAfter)
        {
            return null;
        }

        TimeSpan age = now - syncedAt.Value;
        // Under two days, the age is given in whole hours, for example 36 hours. From two days on
        // it is given in whole days, so 3.5 days reads as "3 days". From 30 days the message warns
        // that sales may be refused.
        string ageText = age.TotalDays >= 2 ? $"{(int)age.TotalDays} days" : $"{(int)age.TotalHours} hours";
        return age.TotalDays >= 30
            ? $"The catalog hasn't synced for {ageText}. Prices are out of date and sales may be refused: connect to the internet and sync."
            : $"The catalog hasn't synced for {ageText}. Prices may be out of date: connect to the internet so it can sync.";
    }

    private void AddOpenPriceLine(CatalogItem item, OpenPriceProduct open)
    {
        if (_entryPrompt is null)
        {
            ScanMessage = $"{item.DisplayName} needs a price.";
            return;
        }

        // A product priced at the till sometimes has a catalog price of its own. That price is
        // offered up front so the typical sale is one Enter, and the type-in is still there for
        // when it isn't the price.
        Money catalog = item.Product.BasePrice;
        // The catalog price is offered as the default only when it is positive and inside the
        // product's allowed range. Otherwise the field starts empty.
        bool defaultIsCatalogPrice = catalog.MinorUnits > 0 && open.Allows(catalog.MinorUnits);
        EntryResult? result = _entryPrompt.Ask(new EntryRequest(
            $"Price for {item.DisplayName}",
            open.Describe(),
            true,
            "Price",
            defaultIsCatalogPrice ? catalog : null,
            false,
            false,
            false,
            "Card number",
            true,
            "Add",
            r => open.Allows(r.Amount!.Value.MinorUnits) ? null : open.Describe(),
            null,
            40));

        // The amount is checked against the range again after the prompt closes. A cancelled
        // prompt adds nothing.
        if (result?.Amount is not { } amount || !open.Allows(amount.MinorUnits)) return;

        // A till-priced item always starts as one unit, marked open-price.
        _builder.AddLine(item.Product, item.Variant, 1, amount, isOpenPrice: true);
        ScanMessage = null;
        RefreshCart();
    }

    /// <summary>Changes a line's price. An open-price line takes any price its range allows. Any
    /// other line records an override against its catalog price with a reason, approved by a
    /// manager unless the operator may override prices; back at the catalog price the override
    /// is cleared.</summary>
    [RelayCommand]
    private void ChangePrice(CartLineDisplay? display)
    {
        // Nothing happens if the cart is locked, the row is null, there is no entry prompt, or the
        // line is no longer in the builder.
        if (IsCartLocked() || display is null || _entryPrompt is null) return;
        SaleCartLine? line = _builder.Lines.FirstOrDefault(l => l.Id == display.Id);
        if (line is null) return;
        if (line.IsGiftCard)
        {
            ParkMessage = "A gift card's amount can't be changed. Remove it and sell it again.";
            return;
        }

        if (line.IsOpenPrice)
        {
            // If the product is missing from the open-price map, open is null and any entered
            // price is accepted.
            OpenPriceProduct? open = _openPrice.GetValueOrDefault(line.ProductId);
            Money? entered = _entryPrompt.Ask(new EntryRequest(
                $"Price for {line.ProductNameSnapshot}",
                open?.Describe(),
                true,
                "Price",
                line.UnitPrice,
                false,
                false,
                false,
                "Card number",
                true,
                "OK",
                r =>
                {
                    if (open is not null && !open.Allows(r.Amount!.Value.MinorUnits))
                    {
                        return open.Describe();
                    }

                    return null;
                },
                null,
                40))?.Amount;

            if (entered is { } price && (open is null || open.Allows(price.MinorUnits)))
            {
                // An open-price line takes the new price with no override record, because there is
                // no catalog price to depart from.
                _builder.SetUnitPrice(line.Id, price, null);
                RefreshCart();
            }

            return;
        }

        // When a line is already overridden, its recorded original is used. That way repeated
        // changes are measured against the catalog price, not the previous override.
        Money original = line.PriceOverride?.OriginalUnitPrice ?? line.UnitPrice;
        Employee? operatorEmployee = _session.CurrentEmployee;
        // With no signed-in employee, approval is always required.
        bool needsApproval = operatorEmployee is null
            || !EmployeePolicies.CanOverridePriceWithoutApproval(operatorEmployee.Role);
        EntryRequest request = new(
            $"Change the price of {line.ProductNameSnapshot}",
            $"Catalog price {original}." + (needsApproval ? " A manager approves the change." : string.Empty),
            true,
            "New price",
            line.UnitPrice,
            true,
            true,
            false,
            "Card number",
            true,
            "Change price",
            null,
            null,
            40);

        EntryResult? result = _entryPrompt.Ask(request);
        if (result?.Amount is not { } changed) return;

        // Typing the catalog price back clears the override without approval or an audit entry.
        if (changed == original)
        {
            _builder.SetUnitPrice(line.Id, original, null);
            RefreshCart();
            return;
        }

        string? reason = result!.Reason;
        // The reason is cut to 200 characters. The same clipped text goes into the approval
        // prompt, the override record and the audit entry.
        string? clippedReason = reason is not null && reason.Length > SalePriceRules.MaxReasonLength
            ? reason[..SalePriceRules.MaxReasonLength]
            : result.Reason;
        // When no approval is needed, the operator stands as the approver.
        EmployeeId? approver = operatorEmployee?.Id;
        if (needsApproval)
        {
            // If there is no manager prompt or the manager declines, the price stays as it was and
            // nothing is recorded.
            if (_managerOverride is null) return;
            approver = _managerOverride.RequestApproval(
                $"Approve changing {line.ProductNameSnapshot} from {original} to {changed}" + (clippedReason is null ? "." : $": {clippedReason}."));
            if (approver is null) return;
        }

        _builder.SetUnitPrice(line.Id, changed, new SalePriceOverride(original, clippedReason, approver));
        // The audit entry carries the new price in minor units, with the original price and
        // product id as extra data. It is skipped when there is no audit sink.
        _audit?.Record("price.overridden", operatorEmployee?.Id, approver, clippedReason, changed.MinorUnits, null, null, null,
            new Dictionary<string, object?> { ["originalUnitPrice"] = original.MinorUnits, ["productId"] = line.ProductId.ToString() });
        RefreshCart();
    }

    /// <summary>Changes what an open-price line calls itself, and carries that name on every copy
    /// of the sale from here on. A line that was looked up keeps its catalog name and its stock;
    /// renaming one of those would sell one thing under another thing's name.</summary>
    [RelayCommand]
    private void RenameLine(CartLineDisplay? display)
    {
        if (IsCartLocked() || display is null || _entryPrompt is null) return;
        SaleCartLine? line = _builder.Lines.FirstOrDefault(l => l.Id == display.Id);
        if (line is null) return;

        if (line.IsGiftCard || !line.IsOpenPrice)
        {
            ParkMessage = "Only custom items (price entered at the till) can be renamed.";
            return;
        }

        Employee? employee = _session.CurrentEmployee;
        // An operator who may override prices also renames without approval. Others need approval
        // unless the store setting lets everyone rename. Missing settings count as not allowed.
        bool canOverridePrices = employee is not null && EmployeePolicies.CanOverridePriceWithoutApproval(employee.Role);
        bool needsApproval = !canOverridePrices
            && (_storeSettings is null || !_storeSettings.Current.EveryoneMayRenameCustomItems);
        // The name before any rename is used in the prompt title and the approval text, so a
        // second rename still names the original item.
        string current = line.Rename?.OriginalName ?? line.ProductNameSnapshot;
        EntryResult? result = _entryPrompt.Ask(new EntryRequest(
            $"Rename {current}",
            "What the receipt calls this item (up to 100 characters)." + (needsApproval ? " A manager approves the change." : string.Empty),
            false,
            "Price",
            null,
            false,
            false,
            true,
            "Description",
            true,
            "Rename",
            r => SaleLineRename.Clean(r.Code) is not null ? null : "Enter 1 to 100 characters on one line.",
            line.ProductNameSnapshot,
            SaleLineRename.MaxNameLength));
        // A cancelled or invalid entry cleans to null. That, or leaving the name as it is now,
        // ends the command with no change.
        string? renamed = SaleLineRename.Clean(result?.Code);
        if (renamed is null || renamed == line.ProductNameSnapshot)
        {
            return;
        }

        // Only a price-override operator is recorded as the renamer up front. Anyone else is
        // recorded as null unless a manager approves.
        EmployeeId? renamer = canOverridePrices ? employee!.Id : null;
        // Renaming back to the original name needs no approval.
        if (needsApproval && renamed != current)
        {
            if (_managerOverride is null)
            {
                return;
            }

            renamer = _managerOverride.RequestApproval($"Approve renaming {current} to “{renamed}”.");
            if (renamer is null)
            {
                return;
            }
        }

        _builder.RenameLine(line.Id, renamed, renamer);
        RefreshCart();
    }

    /// <summary>Why the cart shows a price the catalog no longer has: a gift card's face value,
    /// an open-price line, or a recorded override. Null for an ordinary catalog item.</summary>
    private static string? PriceNote(SaleCartLine? line)
    {
        // For example, "Gift card" plus the masked code, "Price entered · was Original name", or
        // "Price changed from 4.99 · damaged box".
        if (line is null) return null;
        if (line.IsGiftCard) return $"Gift card {GiftCardCodes.Mask(line.GiftCardCode)}";
        if (line.IsOpenPrice)
        {
            SaleLineRename? renamed = line.Rename;
            return renamed is not null ? $"Price entered · was {renamed.OriginalName}" : "Price entered";
        }
        SalePriceOverride? overridden = line.PriceOverride;
        return overridden is null ? null : $"Price changed from {overridden.OriginalUnitPrice}" + (overridden.Reason is null ? string.Empty : $" · {overridden.Reason}");
    }

    /// <summary>Rebuilds parked lines against the loaded catalog, skipping any product
    /// that has since been removed. Returns how many lines were skipped.</summary>
    private int RestoreLines(IEnumerable<ParkedLine> lines, DateTimeOffset savedAt)
    {
        // Saved lines are matched to catalog entries by variant id.
        Dictionary<ProductVariantId, CatalogItem> byVariant = _allItems.ToDictionary(i => i.Variant.Id);
        // A cart saved less than KeepSavedPriceFor ago keeps its saved ordinary prices. An older
        // one passes no price, so the builder prices the line.
        bool keepSavedPrice = DateTimeOffset.UtcNow - savedAt < SalePriceRules.KeepSavedPriceFor;
        int skipped = 0;
        foreach (ParkedLine line in lines)
        {
            try
            {
                // A gift card has no product to look up, so it comes back from its own snapshot
                // fields - the catalog entry needed for every other line doesn't exist for it.
                string? giftCardCode = line.GiftCardCode;
                // Both a code and a saved value are needed. Without both, the line falls through
                // to the product lookup.
                if (giftCardCode is not null && line.UnitPriceMinor is { } giftValue)
                {
                    _builder.AddGiftCardLine(giftCardCode, Money.Usd(giftValue));
                    continue;
                }

                // Unparseable ids and variants no longer in the catalog are counted as skipped.
                if (!ProductVariantId.TryParse(line.VariantId, out ProductVariantId variantId) || !byVariant.TryGetValue(variantId, out CatalogItem? item))
                {
                    skipped++;
                    continue;
                }

                // A saved quantity below 1, such as 0 or −2, is restored as 1.
                int quantity = Math.Max(1, line.Quantity);
                SaleCartLine restored;
                // A till-priced line comes back at its saved price only if the product is still
                // open-price and the price is still inside its range.
                if (line.OpenPrice && item.OpenPrice is { } open && line.UnitPriceMinor is { } openValue && open.Allows(openValue))
                {
                    restored = _builder.AddLine(item.Product, item.Variant, quantity, Money.Usd(openValue), isOpenPrice: true);
                }
                else if (line.PriceOverride is { } priceOverride && line.UnitPriceMinor is { } overrideValue)
                {
                    // The line is added at the saved price, then the override record is reattached
                    // so its original price and approver survive.
                    restored = _builder.AddLine(item.Product, item.Variant, quantity, Money.Usd(overrideValue), isOpenPrice: false);
                    _builder.SetUnitPrice(restored.Id, Money.Usd(overrideValue), priceOverride.To());
                }
                else
                {
                    // An ordinary line whose product is now priced at the till has no usable price
                    // and is skipped. So is an open-price line whose saved price fell outside the
                    // range.
                    if (item.OpenPrice is not null)
                    {
                        skipped++;
                        continue;
                    }

                    Money? keptPrice = keepSavedPrice && line.UnitPriceMinor is { } savedValue
                        ? Money.Usd(savedValue)
                        : null;
                    restored = _builder.AddLine(item.Product, item.Variant, quantity, keptPrice, isOpenPrice: false);
                }

                // Renames are reapplied only to lines that came back as open-price.
                if (line.Rename is { } rename && restored.IsOpenPrice)
                {
                    _builder.RenameLine(restored.Id, rename.Name, rename.Approver);
                }

                SaleDiscount? discount = FromParked(line.Discount);
                if (discount is not null)
                {
                    _builder.SetLineDiscount(restored.Id, discount);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                skipped++;
            }
        }

        return skipped;
    }

    /// <summary>
    /// These are the display rows for the partial tenders held in `_held`.
    /// </summary>
    public ObservableCollection<HeldTenderDisplay> HeldTenders { get; } = new();

    /// <summary>What has been taken partway so far, oldest first. Read by the payment step.</summary>
    public IReadOnlyList<HeldTender> Held => _held;

    /// <summary>
    /// The value is computed from `_held` on every read.
    /// </summary>
    public bool HasHeldTenders => _held.Count > 0;

    /// <summary>Everything already taken, in money. Zero for a sale that hasn't taken a tender yet.</summary>
    public Money StoredValueApplied => Money.Usd(_held.Sum(h => h.AmountMinor));

    /// <summary>Real gift cards and real accounts are off limits in training.</summary>
    public bool CanUseStoredValue => !_session.IsTrainingMode;

    /// <summary>Store credit is an account's money, so it needs one picked first.</summary>
    public bool CanPayStoreCredit => CanUseStoredValue && HasCustomer;

    /// <summary>The indicator's word on the connection, for decisions that can't wait for the server.</summary>
    private bool IsOffline => _syncStatus?.State == SyncIndicatorState.Offline;

    [RelayCommand]
    private void SellGiftCard()
    {
        // Does nothing while the cart is locked or when there is no entry prompt.
        if (IsCartLocked() || _entryPrompt is null)
        {
            return;
        }

        if (_session.IsTrainingMode)
        {
            ParkMessage = "Gift cards and store credit aren't available in training.";
            return;
        }

        EntryResult? result = _entryPrompt.Ask(new EntryRequest(
            "Sell or top up a gift card",
            "Scan or type the card number. Leave it empty to make a new card number.",
            true,
            "Amount to load",
            null,
            false,
            false,
            true,
            "Card number",
            false,
            "Add to sale",
            r =>
            {
                string? entered = r.Code;
                // The card number is optional. A number that doesn't normalise is rejected before
                // the amount is checked.
                if (entered is not null && GiftCardCodes.Normalize(entered) is null)
                {
                    return "A gift card number is 8 to 32 letters and digits.";
                }

                long loaded = r.Amount!.Value.MinorUnits;
                // The amount must be between 1 and 200,000 minor units, that is $0.01 to
                // $2,000.00.
                if (loaded is <= 0 or > GiftCardLines.MaxLoadMinor)
                {
                    return "Load between $0.01 and $2,000.00.";
                }

                // A card on the sale twice would only top up one line.
                string? normalized = r.Code is not null ? GiftCardCodes.Normalize(r.Code) : null;
                return normalized is not null
                       && _builder.Lines.Any(l => l.IsGiftCard && l.GiftCardCode == normalized)
                    ? "That card is already on this sale."
                    : null;
            },
            null,
            40));

        if (result?.Amount is not { } amount) return;
        // An empty number gets a newly generated code. A typed one is normalised, and if that
        // yields null, nothing is added.
        string? code = result.Code is null
            ? GiftCardCodes.Generate()
            : GiftCardCodes.Normalize(result.Code);
        if (code is null)
        {
            return;
        }

        try
        {
            // Errors from the builder are shown to the cashier instead of propagating.
            _builder.AddGiftCardLine(code, amount);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            ParkMessage = ex.Message;
            return;
        }

        // Offline, a new card can't be promised to work until the till is back online.
        ScanMessage = IsOffline
            ? $"Gift card {GiftCardCodes.Mask(code)} added. Card will be active once the till is online."
            : $"Gift card {GiftCardCodes.Mask(code)} added.";
        RefreshCart();
    }
}
