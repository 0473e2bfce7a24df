/*
 * Builds the sync request for one finished sale by copying the transaction header, its lines, its
 * payments and its cart-level discounts and taxes into contract DTOs. Money goes out as integer
 * minor units, enums as their names and ids as strings. ToRequest is the only entry point. It
 * passes each line and payment to a two-step mapper: the first step builds the plain snapshot, and
 * the second adds optional extras found in lookups the caller supplies. When a lookup is null or
 * has no entry for an item, that item is sent with only its snapshot.
 */
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>
/// Translates the client's offline-authored domain model into the DTO shapes the
/// server contract expects. Enums travel as strings; ids travel in their string form.
/// </summary>
internal static class TransactionSyncMapper
{
    /// <summary>
    /// Each lookup is keyed by a line or payment id, but storedValue is keyed by the payment id's
    /// string form, so callers must key it with that id's ToString. Only one currency is sent, and
    /// it is taken from Total.
    /// </summary>
    public static TransactionSyncRequest ToRequest(
        Transaction tx,
        IReadOnlyDictionary<TransactionPaymentId, EmployeeId>? manualEntries = null,
        IReadOnlyDictionary<TransactionLineItemId, SaleLineExtra>? lines = null,
        IReadOnlyDictionary<string, StoredValuePayment>? storedValue = null) => new()
    {
        Id = tx.Id.ToString(),
        MerchantId = tx.MerchantId.ToString(),
        LocationId = tx.LocationId.ToString(),
        TerminalId = tx.TerminalId.ToString(),
        EmployeeId = tx.EmployeeId.ToString(),
        ShiftId = tx.ShiftId?.ToString(),
        CustomerId = tx.CustomerId?.ToString(),
        ReceiptNumber = tx.ReceiptNumber,
        Currency = tx.Total.Currency.IsoCode,
        Status = tx.Status.ToString(),
        Subtotal = tx.Subtotal.MinorUnits,
        DiscountTotal = tx.DiscountTotal.MinorUnits,
        TaxTotal = tx.TaxTotal.MinorUnits,
        TipTotal = tx.TipTotal.MinorUnits,
        Total = tx.Total.MinorUnits,
        IsTaxInclusive = tx.IsTaxInclusive,
        IsTrainingMode = tx.IsTrainingMode,
        ClientRecordedAt = tx.ClientRecordedAt,
        IdempotencyKey = tx.IdempotencyKey.ToString(),
        LineItems = tx.LineItems.Select(l => MapLineItem(l, lines)).ToList(),
        Payments = tx.Payments.Select(p => MapPayment(p, manualEntries) with
        {
            // A stored-value payment carries its hold; null for any other payment.
            HoldId = storedValue is not null
                && storedValue.TryGetValue(p.Id.ToString(), out var sv)
                    ? sv.HoldId : null,
        }).ToList(),
        // The cart-level breakdown the client recorded on the header (a discount or tax
        // applied to the whole cart rather than to any one line). Null when there is none.
        Discounts = tx.CartDiscounts.Count == 0
            ? null
            : tx.CartDiscounts.Select(d => MapDiscount(
                d.Id.ToString(), d.DiscountType, d.PercentageBasisPoints,
                d.FixedAmount, d.AmountApplied, d.Reason, d.ApprovedByEmployeeId)).ToList(),
        Taxes = tx.CartTaxes.Count == 0
            ? null
            : tx.CartTaxes.Select(t => new TaxAmountDto
            {
                Id = t.Id.ToString(),
                TaxRateId = t.TaxRateIdSnapshot.ToString(),
                Name = t.TaxNameSnapshot,
                RateBasisPoints = t.RateBasisPointsSnapshot,
                Amount = t.TaxAmount.MinorUnits,
            }).ToList(),
    };

    /// <summary>
    /// Cart discounts and line discounts both use this, so they go out in the same shape. Percent
    /// and fixedAmount pass through as given and may be null, while the applied amount is always
    /// sent.
    /// </summary>
    private static DiscountDto MapDiscount(string id, DiscountType type, int? percent,
        Money? fixedAmount, Money applied, string? reason, EmployeeId? approvedBy) => new()
        {
            Id = id,
            Type = type.ToString(),
            PercentageBasisPoints = percent,
            FixedAmount = fixedAmount?.MinorUnits,
            AmountApplied = applied.MinorUnits,
            Reason = reason,
            ApprovedByEmployeeId = approvedBy?.ToString(),
        };

    /// <summary>
    /// The base snapshot, plus — for a line with recorded extras — the gift-card
    /// attributes, the price override or the rename
    /// (<see cref="Belrorel.Pos.Contracts.Sync.TransactionLineItemDto.IsGiftCard"/>,
    /// <see cref="Belrorel.Pos.Contracts.Sync.TransactionLineItemDto.GiftCardCode"/>,
    /// <see cref="Belrorel.Pos.Contracts.Sync.TransactionLineItemDto.PriceOverride"/>,
    /// <see cref="Belrorel.Pos.Contracts.Sync.TransactionLineItemDto.Rename"/>). A
    /// line without extras takes the base snapshot unchanged.
    /// </summary>
    private static TransactionLineItemDto MapLineItem(
        TransactionLineItem l,
        IReadOnlyDictionary<TransactionLineItemId, SaleLineExtra>? lines)
    {
        // The plain snapshot is built first, and each extra below is applied as a copy of it.
        var dto = MapLineItem(l);
        // A null lookup, or no entry for this line id, means no extras were recorded for the line.
        if (lines is null || !lines.TryGetValue(l.Id, out var extra))
        {
            return dto;
        }

        // A gift card is sent as its own line type, not as an ordinary product.
        if (extra.IsGiftCard)
        {
            // This returns at once, so a price override or rename recorded for a gift card line is
            // not sent.
            return dto with
            {
                LineType = "GiftCard",
                GiftCardCode = extra.GiftCardCode,
                // A gift card line carries no tax class.
                TaxClassIdSnapshot = null,
            };
        }

        // A recorded original unit price is what marks the line as overridden. The reason and
        // approver are copied with it even when they are null.
        if (extra.OriginalUnitPriceMinor is { } original)
        {
            // dto is reassigned so that the rename below builds on this copy, which lets one line
            // carry both an override and a rename.
            dto = dto with
            {
                PriceOverride = new PriceOverrideDto
                {
                    OriginalUnitPrice = original,
                    Reason = extra.OverrideReason,
                    ApprovedByEmployeeId = extra.OverrideApprovedByEmployeeId?.ToString(),
                },
            };
        }

        // Trimming first means a name made only of spaces counts as no rename.
        var renamedFrom = extra.RenamedFromName?.Trim();
        if (renamedFrom is not null && renamedFrom.Length > 0)
        {
            // A name longer than 200 characters is cut to its first 200, and trailing whitespace
            // at the cut is dropped. For example, a 230-character name whose 200th character is a
            // space ends up 199 characters long.
            dto = dto with
            {
                Rename = new LineRenameDto
                {
                    OriginalName = renamedFrom.Length <= SaleLineRename.MaxOriginalNameLength
                        ? renamedFrom
                        : renamedFrom[..SaleLineRename.MaxOriginalNameLength].TrimEnd(),
                    ApprovedByEmployeeId = extra.RenameApprovedByEmployeeId?.ToString(),
                },
            };
        }

        return dto;
    }

    /// <summary>
    /// Copies the line exactly as recorded, with no extras. Empty discount or tax lists are sent as
    /// null rather than as empty lists, and line taxes also carry the compound flag.
    /// </summary>
    private static TransactionLineItemDto MapLineItem(TransactionLineItem l) => new()
    {
        Id = l.Id.ToString(),
        ProductId = l.ProductId.ToString(),
        VariantId = l.VariantId.ToString(),
        Position = l.Position,
        ProductNameSnapshot = l.ProductNameSnapshot,
        VariantSkuSnapshot = l.VariantSkuSnapshot,
        TaxClassIdSnapshot = l.TaxClassIdSnapshot?.ToString(),
        Quantity = l.Quantity,
        UnitPrice = l.UnitPrice.MinorUnits,
        LineSubtotal = l.LineSubtotal.MinorUnits,
        LineDiscountTotal = l.LineDiscountTotal.MinorUnits,
        LineTaxTotal = l.LineTaxTotal.MinorUnits,
        LineTotal = l.LineTotal.MinorUnits,
        Note = l.Note,
        // The per-line breakdown the client recorded against this line — line
        // discounts and line tax snapshots. Null when there is none.
        Discounts = l.Discounts.Count == 0
            ? null
            : l.Discounts.Select(d => MapDiscount(
                d.Id.ToString(), d.DiscountType, d.PercentageBasisPoints,
                d.FixedAmount, d.AmountApplied, d.Reason, d.ApprovedByEmployeeId)).ToList(),
        Taxes = l.Taxes.Count == 0
            ? null
            : l.Taxes.Select(t => new TaxAmountDto
            {
                Id = t.Id.ToString(),
                TaxRateId = t.TaxRateIdSnapshot.ToString(),
                Name = t.TaxNameSnapshot,
                RateBasisPoints = t.RateBasisPointsSnapshot,
                IsCompound = t.IsCompoundSnapshot,
                Amount = t.TaxAmount.MinorUnits,
            }).ToList(),
    };

    /// <summary>
    /// The base snapshot, plus — for a manually entered payment — the flag and the
    /// approving employee. Any other payment keeps <c>ManualEntry</c> <c>false</c>.
    /// </summary>
    private static TransactionPaymentDto MapPayment(
        TransactionPayment p,
        IReadOnlyDictionary<TransactionPaymentId, EmployeeId>? manualEntries)
    {
        // A payment counts as manual only if its id is in manualEntries. The cast gives both
        // branches a nullable type, so a missing entry yields null.
        var approver = manualEntries is not null && manualEntries.TryGetValue(p.Id, out var who)
            ? who
            : (EmployeeId?)null;
        // ManualEntry and the approver are set together, so ManualEntry is true exactly when an
        // approver id is sent.
        return MapPayment(p) with
        {
            ManualEntry = approver is not null,
            ApprovedByEmployeeId = approver?.ToString(),
        };
    }

    /// <summary>
    /// Plain snapshot of the payment. Zero change and zero tip are sent as null rather than as an
    /// explicit zero, and an Unknown entry method is also sent as null.
    /// </summary>
    private static TransactionPaymentDto MapPayment(TransactionPayment p) => new()
    {
        Id = p.Id.ToString(),
        TenderType = p.TenderType.ToString(),
        Amount = p.Amount.MinorUnits,
        ChangeGiven = p.ChangeGiven.MinorUnits == 0 ? null : p.ChangeGiven.MinorUnits,
        TipAmount = p.TipAmount.MinorUnits == 0 ? null : p.TipAmount.MinorUnits,
        Status = p.Status,
        IdempotencyKey = p.IdempotencyKey.ToString(),
        RecordedAt = p.RecordedAt,
        CardBrandSnapshot = p.CardBrandSnapshot,
        CardLast4Snapshot = p.CardLast4Snapshot,
        // How the card was presented — null when no entry method was recorded.
        CardEntryMethod = p.CardEntryMethod == CardEntryMethod.Unknown
            ? null
            : p.CardEntryMethod.ToString(),
        // The processor's reference number.
        ProcessorReference = p.ProcessorReference,
        // The check number, for a check payment.
        CheckNumber = p.CheckNumber,
        // The gift card this payment tendered against — null for any other tender.
        GiftCardId = p.GiftCardId?.ToString(),
    };
}
