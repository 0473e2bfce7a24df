/*
 * Holds one register's basket as an ordered list of lines plus an optional sale-wide discount,
 * with a cached set of totals rebuilt from scratch by Compute. Every mutator checks its input,
 * swaps the affected line for a modified record copy, then calls Recompute, so the amount
 * properties and LineAmounts all read figures from the same pass. Compute takes each line's own
 * discount first, then shares the order discount over what is left on non-gift-card lines, then
 * taxes each line on its discounted amount using the rules for its tax-class snapshot. Build
 * copies the lines and the cached totals into a completed Transaction, with per-line discount and
 * tax rows and sale-level rows.
 */
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

/// <summary>
/// The in-progress sale on a register.
///
/// The maths run in one direction only: tax is added on top of the pre-tax amount,
/// after every discount that reached a line.
///
/// Everything is recomputed from the lines on every change rather than patched
/// incrementally. A basket is at most a few dozen lines; correct beats clever.
/// </summary>
public sealed class SaleBuilder
{
    /// <summary>
    /// One shared empty rule list for gift-card lines, so Compute never asks the tax rates for a
    /// class they don't have.
    /// </summary>
    private static readonly IReadOnlyList<TaxRule> NoRules = [];

    /// <summary>
    /// Read only inside Compute, once per non-gift-card line on every recompute.
    /// </summary>
    private readonly ITaxRates _taxRates;
    private readonly Currency _currency;
    /// <summary>
    /// Order here is ticket order, and the lists inside _totals are indexed in step with it: entry
    /// i of each belongs to _lines[i].
    /// </summary>
    private readonly List<SaleCartLine> _lines = [];
    /// <summary>
    /// Null means no sale-level discount; Clear resets it to null.
    /// </summary>
    private SaleDiscount? _orderDiscount;
    /// <summary>
    /// Never null after construction, so every amount property can read it without a guard.
    /// </summary>
    private Totals _totals;

    /// <summary>`currency` is the merchant's, not the product's — nothing is converted.</summary>
    public SaleBuilder(ITaxRates taxRates, Currency currency)
    {
        _taxRates = taxRates;
        _currency = currency;
        // Computed here so an empty basket already has zero subtotal and discount figures before
        // the first line is added.
        _totals = Compute();
    }

    public IReadOnlyList<SaleCartLine> Lines => _lines;
    public SaleDiscount? OrderDiscount => _orderDiscount;

    /// <summary>Sum of every line's pre-discount pre-tax amount.</summary>
    public Money Subtotal => _totals.Subtotal;
    /// <summary>Every discount, line and sale level.</summary>
    public Money DiscountTotal => _totals.DiscountTotal;
    public Money TaxTotal => _totals.Tax.Total;
    /// <summary>
    /// Excludes any tip, because a tip only arrives with the completion context in Build.
    /// </summary>
    public Money Total => Subtotal - DiscountTotal + TaxTotal;
    public bool IsEmpty => _lines.Count == 0;

    /// <summary>The sale's taxes grouped by rate: exactly what was collected.</summary>
    public IReadOnlyList<(TaxRule Rule, Money Amount)> TaxLines => _totals.Tax.Totals;

    /// <summary>
    /// What one line shows on the ticket: its discount (shared order discounts
    /// included) and the tax actually collected on it.
    /// </summary>
    public (Money Discount, Money Tax) LineAmounts(TransactionLineItemId lineId)
    {
        // An unknown id returns zeros rather than throwing, so the caller can ask about a line
        // that was just removed.
        var index = _lines.FindIndex(l => l.Id == lineId);
        if (index < 0)
            return (Money.Zero(_currency), Money.Zero(_currency));

        // The discount includes this line's share of the order discount; the tax is the sum of
        // every rule's share on the line, for example 1.20 plus 0.30 gives 1.50.
        return (
            _totals.LineDiscounts[index],
            new Money(_totals.Tax.Lines[index].Sum(s => s.Amount.MinorUnits), _currency));
    }

    /// <summary>
    /// Add a product as a new line.
    ///
    /// The snapshot is taken from the product and variant as given, which must be the
    /// current versions: a sale records what was sold at the price that applied when
    /// it rang through, and renaming or repricing later rewrites nothing on existing
    /// sales.
    /// </summary>
    public SaleCartLine AddLine(Product product, ProductVariant variant, int quantity) =>
        AddLine(product, variant, quantity, unitPrice: null);

    /// <summary>
    /// `unitPrice` overrides the catalogue price: an open-price line, or a
    /// negotiated one. Null uses the catalogue price — nothing else to ask.
    /// `SetUnitPrice` exists as well: a price is sometimes entered after the
    /// item.
    /// </summary>
    public SaleCartLine AddLine(
        Product product,
        ProductVariant variant,
        int quantity,
        Money? unitPrice,
        bool isOpenPrice = false)
    {
        // Both checks throw before any lookup or change, so a rejected call leaves the basket as
        // it was.
        if (quantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(quantity), "Quantity must be positive.");
        if (unitPrice is { MinorUnits: < 0 })
            throw new ArgumentOutOfRangeException(nameof(unitPrice), "A price can't be negative.");

        // Sellable price resolved, unchallenged: the minimum-price guard is an
        // override, so it belongs a layer up where approval is asked.
        var price = unitPrice ?? variant.PriceOverride ?? product.BasePrice;
        // The price is chosen in this order: the explicit unitPrice, then the variant's override,
        // then the product's base price.
        return AddPricedLine(product, variant, quantity, price, isOpenPrice);
    }

    private SaleCartLine AddPricedLine(
        Product product,
        ProductVariant variant,
        int quantity,
        Money unitPrice,
        bool isOpenPrice)
    {
        // The currency check runs on whichever price was chosen, so a catalogue price in another
        // currency is refused too.
        if (unitPrice.Currency != _currency)
        {
            throw new InvalidOperationException(
                $"Product {product.Sku} priced in {unitPrice.Currency} cannot be added to a {_currency} sale.");
        }

        // Position is the index the line is about to take, which keeps positions contiguous from
        // 0. For example, 3.50 × 4 gives a LineSubtotal of 14.00.
        var line = new SaleCartLine
        {
            Id = TransactionLineItemId.New(),
            ProductId = product.Id,
            VariantId = variant.Id,
            Position = _lines.Count,
            ProductNameSnapshot = product.Name,
            VariantSkuSnapshot = variant.Sku,
            TaxClassIdSnapshot = product.TaxClassId,
            Quantity = quantity,
            UnitPrice = unitPrice,
            LineSubtotal = unitPrice * quantity,
            IsOpenPrice = isOpenPrice,
        };
        // The line is appended before Recompute, so the totals already include it when the line is
        // returned.
        _lines.Add(line);
        Recompute();
        return line;
    }

    /// <summary>
    /// A gift card line. One card per line, always with quantity one, and the same
    /// card can't be on the sale twice. Lives here rather than in the POS so a sale
    /// can contain a card without the UI knowing how: the cart and the server then
    /// share one definition of "a card is loaded with this much".
    /// </summary>
    public SaleCartLine AddGiftCardLine(string code, Money amount)
    {
        // All guards run before _lines changes, so a rejected card adds nothing.
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("A gift card line needs the card's code.", nameof(code));

        // One authoritative check, run before `_lines` can change: the UI gates
        // too, but that's decoration.
        if (amount.MinorUnits is <= 0 or > GiftCardLines.MaxLoadMinor)
            throw new ArgumentOutOfRangeException(nameof(amount), "A gift card is loaded with 0.01–2,000.00.");
        // Both checks use MinorUnits, the same scale as the error message's bounds.
        if (amount.Currency != _currency)
            throw new InvalidOperationException($"A {amount.Currency} gift card can't be sold on a {_currency} sale.");
        // The duplicate test compares codes with ==, an exact, case-sensitive string match, and
        // only against other gift-card lines.
        if (_lines.Any(l => l.IsGiftCard && l.GiftCardCode == code))
            throw new InvalidOperationException("That gift card is already on this sale.");

        // The quantity is fixed at one, so the amount is both the unit price and the subtotal;
        // SetQuantity and SetUnitPrice refuse gift-card lines, which keeps it that way.
        var line = new SaleCartLine
        {
            Id = TransactionLineItemId.New(),

            // No product: the card isn't one. Variant markers only.
            ProductId = GiftCardLines.ProductId,
            VariantId = GiftCardLines.VariantId,

            Position = _lines.Count,
            ProductNameSnapshot = "Gift card",
            VariantSkuSnapshot = "GIFT-CARD",

            // Exempt: no class snapshot, so nothing resolves.
            TaxClassIdSnapshot = null,

            Quantity = 1,
            UnitPrice = amount,
            LineSubtotal = amount,

            IsGiftCard = true,
            GiftCardCode = code,
        };
        _lines.Add(line);
        Recompute();
        return line;
    }

    /// <summary>
    /// Set a line's unit price: an open-price entry, or a negotiated one.
    /// `priceOverride` is recorded on it — the minimum-price guard's trail,
    /// null for money the catalogue's price floor already covered. Gift-card lines
    /// aren't repriceable: the amount is the line's identity.
    /// </summary>
    public bool SetUnitPrice(TransactionLineItemId lineId, Money unitPrice, SalePriceOverride? priceOverride)
    {
        var index = _lines.FindIndex(l => l.Id == lineId);
        // An unknown id or a gift card returns false before the price is validated, so a negative
        // price on such a line yields false, not an exception.
        if (index < 0 || _lines[index].IsGiftCard) return false;
        if (unitPrice.MinorUnits < 0)
            throw new ArgumentOutOfRangeException(nameof(unitPrice), "A price can't be negative.");
        if (unitPrice.Currency != _currency)
        {
            throw new InvalidOperationException(
                $"Price currency {unitPrice.Currency} doesn't match sale currency {_currency}.");
        }

        // The subtotal is rebuilt from the new price and the existing quantity; any line discount
        // stays attached and is recomputed against the new subtotal.
        var line = _lines[index];
        // An open price is the answer to "how much": no override attaches to it.
        _lines[index] = line with
        {
            UnitPrice = unitPrice,
            LineSubtotal = unitPrice * line.Quantity,
            PriceOverride = line.IsOpenPrice ? null : priceOverride,
        };
        Recompute();
        return true;
    }

    /// <summary>
    /// Rename an open-price line: only the snapshot moves. Correcting again keeps
    /// the first original (the chain's record); typing the original back clears
    /// the override. False for gift cards, product-bound lines, an empty name.
    /// </summary>
    public bool RenameLine(TransactionLineItemId lineId, string name, EmployeeId? approvedBy)
    {
        var index = _lines.FindIndex(l => l.Id == lineId);
        // Only open-price lines can be renamed; the other refusals return false rather than throw.
        if (index < 0 || _lines[index].IsGiftCard || !_lines[index].IsOpenPrice) return false;
        var cleaned = SaleLineRename.Clean(name);
        if (cleaned is null) return false;

        var line = _lines[index];
        // The first pre-rename name is kept across corrections. For example, "Misc" renamed to
        // "Scarf" records "Misc"; a second rename to "Wool scarf" still records "Misc"; typing
        // "Misc" again clears the rename.
        var original = line.Rename?.OriginalName ?? line.ProductNameSnapshot;
        _lines[index] = cleaned == original
            ? line with { ProductNameSnapshot = original, Rename = null }
            : line with { ProductNameSnapshot = cleaned, Rename = new SaleLineRename(original, approvedBy) };
        // No Recompute is needed: Compute never reads the product name, so no amount changes.
        return true;
    }

    /// <summary>
    /// Put a line back with a fresh identity: the void undo. Whatever of it
    /// survives guards (taxless, renamed, overridden, discounted) comes back
    /// untouched.
    /// </summary>
    public SaleCartLine RestoreLine(SaleCartLine saved)
    {
        // Every other field is copied as saved: discount, price override, rename, gift-card data
        // and subtotal. The line goes to the end of the ticket, not back to its old position.
        var restored = saved with { Id = TransactionLineItemId.New(), Position = _lines.Count };
        _lines.Add(restored);
        Recompute();
        return restored;
    }

    public bool SetQuantity(TransactionLineItemId lineId, int quantity)
    {
        // Checked before the lookup, so a bad quantity throws even for an unknown line.
        if (quantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(quantity), "Quantity must be positive.");

        var index = _lines.FindIndex(l => l.Id == lineId);
        if (index < 0 || _lines[index].IsGiftCard) return false;

        // The subtotal follows the new quantity. For example, 2.50 × 3 gives 7.50, and a
        // percentage line discount is re-derived from that in Compute.
        _lines[index] = _lines[index] with
        {
            Quantity = quantity,
            LineSubtotal = _lines[index].UnitPrice * quantity,
        };
        Recompute();
        return true;
    }

    /// <summary>
    /// A line discount: one per line, replacing the last. One because the records do
    /// (one row, one reason), and the merchant's model is "this item is 10%",
    /// not a stack of reasons — a second discount is reworded, not added up.
    /// </summary>
    public bool SetLineDiscount(TransactionLineItemId lineId, SaleDiscount? discount)
    {
        // A null discount clears the line's discount, and that is allowed on gift-card lines too.
        var index = _lines.FindIndex(l => l.Id == lineId);
        if (index < 0) return false;

        // A card loads a known amount: discounting it breaks the receipt.
        if (_lines[index].IsGiftCard && discount is not null)
            return false;

        // Only a fixed-amount discount has a currency to check; a percentage one always passes.
        CheckCurrency(discount);
        _lines[index] = _lines[index] with { Discount = discount };
        Recompute();
        return true;
    }

    /// <summary>A sale-level discount, applied after the lines' own.</summary>
    public void SetOrderDiscount(SaleDiscount? discount)
    {
        // The check runs before the field is set, so a mismatched discount leaves the previous one
        // in place.
        CheckCurrency(discount);
        _orderDiscount = discount;
        Recompute();
    }

    public bool RemoveLine(TransactionLineItemId lineId)
    {
        var index = _lines.FindIndex(l => l.Id == lineId);
        if (index < 0) return false;

        _lines.RemoveAt(index);
        // Only lines after the removed one shift. For example, removing position 1 from four lines
        // renumbers the old positions 2 and 3 to 1 and 2.
        for (var i = index; i < _lines.Count; i++)
            _lines[i] = _lines[i] with { Position = i };   // keep the ticket contiguous

        Recompute();
        return true;
    }

    public void Clear()
    {
        _lines.Clear();
        // The order discount goes too, so a cleared basket starts with no leftover sale discount.
        _orderDiscount = null;
        Recompute();
    }

    /// <summary>
    /// Turn the basket into a record.
    ///
    /// `context` names who and where, and whether this is training — all of which lives
    /// on the Shift and the Terminal. It's a parameter rather than read from ambient
    /// state so there's no such thing as a correct away from the register, and so the
    /// builder stays testable without an authenticated session standing in for one.
    /// </summary>
    public Transaction Build(SaleCompletionContext context)
    {
        // Build reads the basket but never changes it; each call mints a new transaction id and
        // new discount and tax row ids, while the line ids come from the cart lines.
        if (IsEmpty)
            throw new InvalidOperationException("Cannot complete an empty sale.");

        // A tip in another currency is a record nobody can reconcile: checked at the
        // door, since the builder is the last layer that still has the context to
        // explain what went wrong.
        var tip = context.Tip ?? Money.Zero(_currency);
        if (tip.Currency != _currency)
        {
            throw new InvalidOperationException(
                $"Tip currency {tip.Currency} doesn't match sale currency {_currency}.");
        }

        var transactionId = TransactionId.New();
        // The lambda below and the sale-level rows all read this one snapshot of the totals.
        var totals = _totals;

        // Index i here matches index i in every list inside totals, because those lists were built
        // from _lines in the same order.
        var lineItems = _lines.Select((l, i) =>
        {
            // Sums the per-rule shares the same way LineAmounts does, so the receipt and the
            // record agree.
            var tax = new Money(totals.Tax.Lines[i].Sum(s => s.Amount.MinorUnits), _currency);
            var lineItem = new TransactionLineItem
            {
                Id = l.Id,
                TransactionId = transactionId,
                ProductId = l.ProductId,
                VariantId = l.VariantId,
                Position = l.Position,
                ProductNameSnapshot = l.ProductNameSnapshot,
                VariantSkuSnapshot = l.VariantSkuSnapshot,
                TaxClassIdSnapshot = l.TaxClassIdSnapshot,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                LineSubtotal = l.LineSubtotal,
                LineDiscountTotal = totals.LineDiscounts[i],
                LineTaxTotal = tax,
                LineTotal = l.LineSubtotal - totals.LineDiscounts[i] + tax,
            };

            // The line's own discount only: the order discount is one amount split
            // across lines already, and gets a single row at the sale level.
            if (l.Discount is { } lineDiscount && totals.OwnLineDiscounts[i].MinorUnits > 0)
            {
                // Skipped when the discount worked out to zero, so a zero-value discount leaves no
                // row even though the line still carries it.
                lineItem.Discounts.Add(new TransactionLineDiscount
                {
                    Id = TransactionLineDiscountId.New(),
                    LineItemId = l.Id,
                    DiscountType = lineDiscount.Type,
                    PercentageBasisPoints = lineDiscount.PercentageBasisPoints,
                    FixedAmount = lineDiscount.FixedAmount,
                    AmountApplied = totals.OwnLineDiscounts[i],
                    Reason = lineDiscount.Reason,
                    ApprovedByEmployeeId = lineDiscount.ApprovedByEmployeeId,
                });
            }

            // One row per (this line × each rule): what this line contributed to
            // each rate, so the rate still reconciles when compound rules interleave.
            foreach (var share in totals.Tax.Lines[i])
            {
                lineItem.Taxes.Add(new TransactionLineTax
                {
                    Id = TransactionLineTaxId.New(),
                    LineItemId = l.Id,
                    TaxRateIdSnapshot = share.Rule.RateId,
                    TaxNameSnapshot = share.Rule.Name,
                    RateBasisPointsSnapshot = share.Rule.BasisPoints,
                    IsCompoundSnapshot = share.Rule.IsCompound,
                    TaxAmount = share.Amount,
                });
            }

            return lineItem;
        }).ToList();

        // The recorded total adds the tip. For example, a subtotal of 40.00, discounts of 5.00,
        // tax of 4.20 and a tip of 3.00 give 42.20.
        var transaction = new Transaction
        {
            Id = transactionId,
            MerchantId = context.MerchantId,
            LocationId = context.LocationId,
            TerminalId = context.TerminalId,
            EmployeeId = context.EmployeeId,
            ShiftId = context.ShiftId,
            CustomerId = context.CustomerId,
            ReceiptNumber = context.ReceiptNumber,
            Status = TransactionStatus.Completed,
            Subtotal = totals.Subtotal,
            DiscountTotal = totals.DiscountTotal,
            TaxTotal = totals.Tax.Total,
            TipTotal = tip,
            Total = totals.Subtotal - totals.DiscountTotal + totals.Tax.Total + tip,
            ClientRecordedAt = context.ClientRecordedAt,
            IdempotencyKey = context.IdempotencyKey,
            IsTrainingMode = context.IsTrainingMode,
            SyncStatus = SyncStatus.Pending,
            LineItems = lineItems,
        };

        // A single row holds the whole order discount, with the amount computed before it was
        // spread; the per-line figures already include each line's share.
        if (_orderDiscount is { } orderDiscount && totals.OrderDiscount.MinorUnits > 0)
        {
            transaction.CartDiscounts.Add(new TransactionDiscount
            {
                Id = TransactionDiscountId.New(),
                TransactionId = transactionId,
                DiscountType = orderDiscount.Type,
                PercentageBasisPoints = orderDiscount.PercentageBasisPoints,
                FixedAmount = orderDiscount.FixedAmount,
                AmountApplied = totals.OrderDiscount,
                Reason = orderDiscount.Reason,
                ApprovedByEmployeeId = orderDiscount.ApprovedByEmployeeId,
            });
        }

        // One row per rule with the rule's total across all lines; the per-line rows above break
        // the same amounts down by line.
        foreach (var (rule, amount) in totals.Tax.Totals)
        {
            transaction.CartTaxes.Add(new TransactionTax
            {
                Id = TransactionTaxId.New(),
                TransactionId = transactionId,
                TaxRateIdSnapshot = rule.RateId,
                TaxNameSnapshot = rule.Name,
                RateBasisPointsSnapshot = rule.BasisPoints,
                TaxAmount = amount,
            });
        }

        return transaction;
    }

    private void CheckCurrency(SaleDiscount? discount)
    {
        // A null discount, or one without a fixed amount, passes without a check.
        if (discount?.FixedAmount is { } fixedAmount && fixedAmount.Currency != _currency)
        {
            throw new InvalidOperationException(
                $"Discount currency {fixedAmount.Currency} doesn't match sale currency {_currency}.");
        }
    }

    /// <summary>
    /// Every amount change goes through here, which replaces the whole cached totals object in one
    /// assignment.
    /// </summary>
    private void Recompute() => _totals = Compute();

    private Totals Compute()
    {
        // Gift-card lines get a zero own discount even if a restored line still carries one, so
        // nothing is ever taken off a card.
        var ownDiscounts = _lines.Select(l =>
            l.IsGiftCard
                ? Money.Zero(_currency)
                : l.Discount?.AmountOff(l.LineSubtotal) ?? Money.Zero(_currency)).ToList();

        // What each line can still give up once its own discount has taken its bite.
        // The order discount is taken of this pool and divides it.
        // Gift-card lines are out of the pool: a card loads a known amount,
        // and that includes having nothing taken off it.
        var discountablePerLine = _lines.Select((l, i) => l.IsGiftCard ? Money.Zero(_currency) : l.LineSubtotal - ownDiscounts[i]).ToList();
        // Worked through: lines of 10.00 with 2.00 off, 30.00 with nothing off, and a 25.00 gift
        // card give a pool of 8.00, 30.00 and 0.00, so 38.00 is discountable.
        var discountable = new Money(discountablePerLine.Sum(d => d.MinorUnits), _currency);

        // The order discount is worked out on the discountable pool, not on the raw subtotal, so a
        // sale-wide percentage never counts amounts that line discounts or gift cards already
        // removed.
        var orderDiscount = _orderDiscount?.AmountOff(discountable) ?? Money.Zero(_currency);
        // The result is indexed in step with discountablePerLine, giving one share per line; gift-card lines
        // sit in the pool at zero.
        var orderShares = TaxAllocator.Allocate(orderDiscount, discountablePerLine);

        // Each line's total discount is its own discount plus its order share, and that is the
        // figure both the tax base and the recorded LineDiscountTotal use.
        var lineDiscounts = ownDiscounts.Select((d, i) => d + orderShares[i]).ToList();

        // Tax on what each line actually costs the customer: its price, less every
        // discount that reached it. Gift-card lines are exempt: a card
        // preloads cash, and no rule list is consulted for them.
        var tax = TaxCalculation.Compute(
            _lines.Select((l, i) => (l.LineSubtotal - lineDiscounts[i],
                l.IsGiftCard ? NoRules : _taxRates.RulesFor(l.TaxClassIdSnapshot))).ToList(),
            _currency);

        // The subtotal counts every line before discounts, gift cards included.
        var subtotal = new Money(_lines.Sum(l => l.LineSubtotal.MinorUnits), _currency);
        // The discount total is the sum of the per-line totals, so Subtotal − DiscountTotal equals
        // the sum of the line tax bases.
        var discountTotal = new Money(lineDiscounts.Sum(d => d.MinorUnits), _currency);

        return new Totals(subtotal, discountTotal, orderDiscount, ownDiscounts, lineDiscounts, tax);
    }

    /// <summary>
    /// The three lists are parallel to _lines at the moment of computing; LineAmounts and Build
    /// index them by line position.
    /// </summary>
    private sealed record Totals(
        Money Subtotal,
        Money DiscountTotal,
        // The order discount proper, before it was folded into the line figures.
        Money OrderDiscount,
        IReadOnlyList<Money> OwnLineDiscounts,
        IReadOnlyList<Money> LineDiscounts,
        TaxBreakdown Tax);
}
