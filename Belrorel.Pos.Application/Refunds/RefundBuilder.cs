/*
 * Turns chosen lines of a completed sale into a refund. A RefundBuilder wraps one original
 * Transaction and the quantity already refunded per line. AddLine checks each request against the
 * quantity still returnable and stores a cart row with a pro-rated net and tax. RemoveLine and
 * Clear edit the in-memory cart, and Build copies the cart into a Refund with pending sync status.
 * Amounts are cut at cumulative quantity boundaries, so successive partial returns of one line add
 * up to exactly the original net and tax.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Refunds;

/// <summary>
/// In-memory builder for an unsynced refund, created from an existing transaction via
/// "Process Return". Mirrors <see cref="Sales.SaleBuilder"/> in shape — callers
/// reference original-transaction lines, the builder snapshots the immutable bits
/// (<see cref="TransactionLineItem.UnitPrice"/>, <see cref="TransactionLineItem.ProductNameSnapshot"/>)
/// and computes proportional tax/subtotal.
///
/// Refunds reuse <see cref="TransactionLineItem.UnitPrice"/> as the immutable
/// selling price. Tax is pro-rated by <c>refundQty / originalQty</c> rather than recomputed via
/// <c>TaxCalculation</c>, which keeps every refund consistent with what was originally charged.
///
/// Caller-supplied <c>alreadyRefundedByLine</c> is the running total of refunded quantity per
/// original line, summing prior complete refunds. The builder uses it only to validate
/// "available to refund" preflight at line-add time — it does not persist over-returns.
/// </summary>
public sealed class RefundBuilder
{
    /// <summary>
    /// The sale being returned; every line lookup comes from it, as do the merchant, location,
    /// customer and transaction ids on the built refund.
    /// </summary>
    private readonly Transaction _originalTransaction;
    /// <summary>
    /// Quantity already refunded per original line by earlier refunds; a line missing from it
    /// counts as zero, and the builder only reads it.
    /// </summary>
    private readonly IReadOnlyDictionary<TransactionLineItemId, int> _alreadyRefunded;
    /// <summary>
    /// Cart rows in the order added; order matters because each row's amounts are cut from the
    /// units of its line already persisted or in the cart.
    /// </summary>
    private readonly List<RefundCartLine> _lines = [];
    /// <summary>
    /// Currency of the original total, used for every Money the builder creates so sums never mix
    /// currencies.
    /// </summary>
    private readonly Currency _currency;

    /// <summary>
    /// Starts a return with nothing previously refunded, so every original line is fully available.
    /// </summary>
    public RefundBuilder(Transaction originalTransaction)
        : this(originalTransaction, new Dictionary<TransactionLineItemId, int>())
    {
    }

    public RefundBuilder(
        Transaction originalTransaction,
        IReadOnlyDictionary<TransactionLineItemId, int> alreadyRefundedByLine)
    {
        _originalTransaction = originalTransaction;
        _alreadyRefunded = alreadyRefundedByLine;
        _currency = originalTransaction.Total.Currency;
    }

    public IReadOnlyList<RefundCartLine> Lines => _lines;
    public bool IsEmpty => _lines.Count == 0;

    /// <summary>
    /// Both totals start from zero in the sale currency, so an empty cart yields zero.
    /// </summary>
    public Money Subtotal => _lines.Aggregate(Money.Zero(_currency), (sum, l) => sum + l.LineSubtotal);
    public Money TaxTotal => _lines.Aggregate(Money.Zero(_currency), (sum, l) => sum + l.LineTaxTotal);
    public Money Total => Subtotal + TaxTotal;

    /// <summary>
    /// How many units of this original line are still refundable, given both prior refunds and
    /// what's already in this in-memory refund.
    /// </summary>
    public int RemainingQuantity(TransactionLineItemId originalLineId)
    {
        // Throws InvalidOperationException if the id is not on the original sale.
        var original = FindOriginalLine(originalLineId);
        // TryGetValue leaves alreadyPersisted at 0 when the line has no prior refunds.
        _alreadyRefunded.TryGetValue(originalLineId, out var alreadyPersisted);
        var alreadyInCart = _lines.Where(l => l.OriginalLineItemId == originalLineId).Sum(l => l.Quantity);
        // Example: original 4, persisted 1, in cart 1 gives 2 remaining.
        return original.Quantity - alreadyPersisted - alreadyInCart;
    }

    public RefundCartLine AddLine(TransactionLineItemId originalLineId, int quantity, bool restock = false, string? reason = null)
    {
        // Zero or negative quantities are rejected before any lookup, so they report the quantity
        // problem even for an unknown line id.
        if (quantity <= 0) throw new ArgumentOutOfRangeException(nameof(quantity), "Refund quantity must be positive.");

        var original = FindOriginalLine(originalLineId);
        var remaining = RemainingQuantity(originalLineId);
        // With 2 remaining, asking for 3 throws and leaves the cart unchanged.
        if (quantity > remaining)
            throw new InvalidOperationException(
                $"Cannot refund {quantity} of line {originalLineId} — only {remaining} remaining (original {original.Quantity}).");

        // Pro-rate net (subtotal − original discount) and tax by refundQty / originalQty at the
        // refund-from-here cumulative boundary so a line refunded incrementally (1, 1, 2) sums
        // exactly to the original amount with no penny drift. Computing `original.LineX * qty /
        // original.Quantity` independently for each step would round-trip differently.
        var priorQuantity = original.Quantity - remaining;
        // priorQuantity counts both persisted and in-cart units. Example: net 1000 over 3 units
        // refunded one at a time gives 333, 334, 333, totalling 1000.
        var lineSubtotal = ProrateNet(original, priorQuantity, quantity);
        var lineTax = ProrateTax(original, priorQuantity, quantity);

        // Product ids, name and SKU snapshots and unit price are taken from the original line
        // rather than looked up elsewhere.
        var line = new RefundCartLine
        {
            Id = RefundLineItemId.New(),
            OriginalLineItemId = original.Id,
            ProductId = original.ProductId,
            VariantId = original.VariantId,
            ProductNameSnapshot = original.ProductNameSnapshot,
            VariantSkuSnapshot = original.VariantSkuSnapshot,
            Quantity = quantity,
            UnitPrice = original.UnitPrice,
            LineSubtotal = lineSubtotal,
            LineTaxTotal = lineTax,
            LineTotal = lineSubtotal + lineTax,
            Restocked = restock,
            Reason = reason,
        };
        // The row joins the cart only after every check above has passed.
        _lines.Add(line);
        return line;
    }

    /// <summary>
    /// Pro-rated tax for the cumulative refund of <paramref name="refundQuantity"/> beyond
    /// <paramref name="priorQuantity"/> previously-refunded units of the original line. Both
    /// values are clamped to the original natural line via TaxForUnits, and the per-line tax
    /// budget guard ensures cumulative refunds never exceed the original tax charged.
    /// </summary>
    private Money ProrateTax(TransactionLineItem original, int priorQuantity, int refundQuantity)
    {
        // This guard runs first so TaxForUnits never divides by a zero original quantity; a
        // tax-free line refunds zero tax.
        if (original.Quantity == 0 || original.LineTaxTotal.MinorUnits == 0)
            return Money.Zero(_currency);

        var taxBefore = TaxForUnits(original, priorQuantity);
        var taxAfter = TaxForUnits(original, priorQuantity + refundQuantity);
        // taxLeft is the tax on this line not yet covered by the prior units.
        var taxLeft = original.LineTaxTotal.MinorUnits - taxBefore;
        // The clamp keeps one step between 0 and the tax still left. Example: tax 10 over 3 units,
        // refunding 1 then 2: TaxForUnits(1)=3 gives a first step of 3, then TaxForUnits(3)=10
        // minus 3 gives 7, within the 7 left.
        var minorUnits = Math.Clamp(taxAfter - taxBefore, 0, Math.Max(0, taxLeft));
        return new Money(minorUnits, _currency);
    }

    /// <summary>
    /// Pro-rated net (subtotal − discount) for the cumulative refund. Same shape as
    /// <see cref="ProrateTax"/>: compute the original net (<c>original.LineSubtotal − original.LineDiscountTotal</c>)
    /// once, then refund-from-here boundaries via decimal division + <see cref="decimal.Round(decimal, int, System.MidpointRounding)"/>
    /// so the cumulative sum equals the original net.
    /// </summary>
    private Money ProrateNet(TransactionLineItem original, int priorQuantity, int refundQuantity)
    {
        // Net after the original discount, in minor units.
        var net = original.LineSubtotal.MinorUnits - original.LineDiscountTotal.MinorUnits;

        // This local function is only called after the guard below, so its division never sees a
        // zero quantity.
        long ForUnits(int units)
        {
            var u = Math.Clamp(units, 0, original.Quantity);
            // Example: net 1000, quantity 3, units 2 gives 666.67, rounded away from zero to 667.
            return (long)decimal.Round(net * (decimal)u / original.Quantity, 0, MidpointRounding.AwayFromZero);
        }

        // A zero or negative net, where the discount is at least the subtotal, refunds nothing.
        if (original.Quantity == 0 || net <= 0) return Money.Zero(_currency);
        // Differencing two cumulative boundaries makes the steps telescope: once all units are
        // refunded they sum to ForUnits(original.Quantity), which is net itself.
        var minorUnits = ForUnits(priorQuantity + refundQuantity) - ForUnits(priorQuantity);
        return new Money(minorUnits, _currency);
    }

    /// <summary>
    /// Cumulative tax for the first units of the line, clamped to 0..original.Quantity and rounded
    /// half away from zero; callers must ensure original.Quantity is non-zero.
    /// </summary>
    private static long TaxForUnits(TransactionLineItem original, int units)
    {
        var u = Math.Clamp(units, 0, original.Quantity);
        return (long)decimal.Round(
            (decimal)original.LineTaxTotal.MinorUnits * u / original.Quantity,
            0,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Matches by cart line id and returns false when none matches; the removed quantity counts as
    /// remaining again because RemainingQuantity sums the cart.
    /// </summary>
    public bool RemoveLine(RefundLineItemId lineId)
    {
        var index = _lines.FindIndex(l => l.Id == lineId);
        if (index < 0) return false;
        _lines.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Empties the cart; persisted quantities are untouched, so every line goes back to its
    /// pre-cart remaining quantity.
    /// </summary>
    public void Clear() => _lines.Clear();

    public Refund Build(RefundCompletionContext context)
    {
        if (IsEmpty) throw new InvalidOperationException("Cannot complete an empty refund.");

        // Totals are read once so Subtotal, TaxTotal and Total on the refund agree with each
        // other.
        var subtotal = Subtotal;
        var taxTotal = TaxTotal;
        var total = subtotal + taxTotal;
        // The same id goes on the refund and on every line item below.
        var refundId = RefundId.New();

        // Ownership ids come from the original sale, while terminal, employee, shift, number,
        // reason, approval, time and idempotency key come from the context. RestockItems is true
        // if any line was marked for restock, and the record starts as pending sync.
        var refund = new Refund
        {
            Id = refundId,
            MerchantId = _originalTransaction.MerchantId,
            LocationId = _originalTransaction.LocationId,
            TerminalId = context.TerminalId,
            EmployeeId = context.EmployeeId,
            ShiftId = context.ShiftId,
            CustomerId = _originalTransaction.CustomerId,
            OriginalTransactionId = _originalTransaction.Id,
            RefundType = RefundType.Receipted,
            RefundNumber = context.RefundNumber,
            Subtotal = subtotal,
            TaxTotal = taxTotal,
            Total = total,
            RestockItems = _lines.Any(l => l.Restocked),
            Reason = context.Reason,
            ApprovedByEmployeeId = context.ApprovedByEmployeeId,
            ClientRecordedAt = context.ClientRecordedAt,
            IdempotencyKey = context.IdempotencyKey,
            SyncStatus = SyncStatus.Pending,
        };

        foreach (var line in _lines)
        {
            // Each cart row becomes a line item with the same id and amounts, linked to the new
            // refund id.
            refund.LineItems.Add(new RefundLineItem
            {
                Id = line.Id,
                RefundId = refundId,
                OriginalLineItemId = line.OriginalLineItemId,
                ProductId = line.ProductId,
                VariantId = line.VariantId,
                ProductNameSnapshot = line.ProductNameSnapshot,
                VariantSkuSnapshot = line.VariantSkuSnapshot,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                LineSubtotal = line.LineSubtotal,
                LineTaxTotal = line.LineTaxTotal,
                LineTotal = line.LineTotal,
                Restocked = line.Restocked,
                Reason = line.Reason,
            });
        }

        return refund;
    }

    /// <summary>
    /// Linear search by id; an unknown id throws InvalidOperationException naming the line and the
    /// sale.
    /// </summary>
    private TransactionLineItem FindOriginalLine(TransactionLineItemId id) =>
        _originalTransaction.LineItems.FirstOrDefault(l => l.Id == id)
        ?? throw new InvalidOperationException($"Line {id} not found on original transaction {_originalTransaction.Id}.");
}

/// <summary>UI-side row in the return cart. Mirrors <see cref="Sales.SaleCartLine"/>.</summary>
public sealed record RefundCartLine
{
    public required RefundLineItemId Id { get; init; }
    public required TransactionLineItemId OriginalLineItemId { get; init; }
    public required ProductId ProductId { get; init; }
    public required ProductVariantId VariantId { get; init; }
    public required string ProductNameSnapshot { get; init; }
    public required string VariantSkuSnapshot { get; init; }
    public required int Quantity { get; init; }
    public required Money UnitPrice { get; init; }
    /// <summary>
    /// Pro-rated net after the original discount, so it can differ from UnitPrice times Quantity.
    /// </summary>
    public required Money LineSubtotal { get; init; }
    public required Money LineTaxTotal { get; init; }
    /// <summary>
    /// LineSubtotal plus LineTaxTotal, as set by AddLine.
    /// </summary>
    public required Money LineTotal { get; init; }
    public bool Restocked { get; init; }
    public string? Reason { get; init; }
}

/// <summary>
/// Frozen values handed to <see cref="RefundBuilder.Build"/> at completion time. All identity
/// fields (terminal, employee, refund number) come from the calling cashier.
/// </summary>
public sealed record RefundCompletionContext
{
    public required TerminalId TerminalId { get; init; }
    public required EmployeeId EmployeeId { get; init; }
    /// <summary>
    /// Optional; Build copies it as given, including null.
    /// </summary>
    public ShiftId? ShiftId { get; init; }
    /// <summary>
    /// Copied to the refund's RefundNumber; the builder neither generates nor checks it.
    /// </summary>
    public required long RefundNumber { get; init; }
    public required DateTimeOffset ClientRecordedAt { get; init; }
    /// <summary>
    /// Passed through unchanged to the refund's IdempotencyKey.
    /// </summary>
    public required IdempotencyKey IdempotencyKey { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Optional; copied to ApprovedByEmployeeId without any check in Build.
    /// </summary>
    public EmployeeId? ApprovedByEmployeeId { get; init; }
}
