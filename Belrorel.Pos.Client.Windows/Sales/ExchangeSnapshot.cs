/*
 * Turns an exchange credit into a flat record of strings, minor-unit amounts and flags, and later
 * turns that record back into a credit. From reads the refund header, its line items and the
 * credit's own flags; ToCredit parses each stored string back into its domain type and rebuilds
 * the same shape. The two methods must stay in step: every field From writes with ToString must be
 * read by the matching Parse or Enum.Parse in ToCredit. All amounts share one currency code, so a
 * refund is captured and rebuilt in a single currency.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// A flat, serializable snapshot of an <see cref="ExchangeCredit"/>: enough to queue an exchange and
/// rebuild the credit later without re-hydrating the original receipt's whole transaction graph.
/// <para>
/// Money is stored as minor units + ISO currency code and the domain's value-object ids as their
/// string forms, so the record round-trips cleanly through JSON. Nullable ids
/// (<see cref="ShiftId"/>, <see cref="CustomerId"/>, <see cref="OriginalTransactionId"/>,
/// <see cref="ApprovedByEmployeeId"/>) are stored as <c>null</c> when the refund has none.
/// </para>
/// </summary>
/// <param name="OriginalReceiptNumber">The receipt number of the sale being returned.</param>
/// <param name="RefundId">The <see cref="RefundId"/> (ULID).</param>
/// <param name="MerchantId">The <see cref="MerchantId"/> (ULID).</param>
/// <param name="LocationId">The <see cref="LocationId"/> (ULID).</param>
/// <param name="TerminalId">The <see cref="TerminalId"/> (ULID).</param>
/// <param name="EmployeeId">The <see cref="EmployeeId"/> (ULID) — who started the exchange.</param>
/// <param name="ShiftId">The <see cref="ShiftId"/> (ULID), or <c>null</c>.</param>
/// <param name="CustomerId">The <see cref="CustomerId"/> (ULID), or <c>null</c>.</param>
/// <param name="OriginalTransactionId">The <see cref="TransactionId"/> (ULID) of the returned sale, or <c>null</c>.</param>
/// <param name="RefundType">The <see cref="Domain.Common.RefundType"/> name.</param>
/// <param name="RefundNumber">The refund number.</param>
/// <param name="Currency">The ISO 4217 code the money fields are in.</param>
/// <param name="SubtotalMinor">The return's pre-tax total, in minor units.</param>
/// <param name="TaxTotalMinor">The return's tax total, in minor units.</param>
/// <param name="TotalMinor">The return's total, in minor units.</param>
/// <param name="RestockItems">Whether the returned items go back into stock.</param>
/// <param name="Reason">The explanation for the return.</param>
/// <param name="ApprovedByEmployeeId">The manager <see cref="EmployeeId"/> (ULID) who approved it, or <c>null</c>.</param>
/// <param name="ClientRecordedAt">When it was recorded on the till.</param>
/// <param name="IdempotencyKey">The <see cref="IdempotencyKey"/> (ULID).</param>
/// <param name="Lines">The returned lines.</param>
/// <param name="ReasonCode">The reason code, or <c>null</c>.</param>
/// <param name="IsTrainingMode">Whether this is a training-mode exchange.</param>
public sealed record ExchangeSnapshot(
    long OriginalReceiptNumber,
    string RefundId,
    string MerchantId,
    string LocationId,
    string TerminalId,
    string EmployeeId,
    string? ShiftId,
    string? CustomerId,
    string? OriginalTransactionId,
    string RefundType,
    long RefundNumber,
    string Currency,
    long SubtotalMinor,
    long TaxTotalMinor,
    long TotalMinor,
    bool RestockItems,
    string Reason,
    string? ApprovedByEmployeeId,
    DateTimeOffset ClientRecordedAt,
    string IdempotencyKey,
    IReadOnlyList<ExchangeLineSnapshot> Lines,
    string? ReasonCode = null,
    bool IsTrainingMode = false)
{
    /// <summary>Capture an <see cref="ExchangeCredit"/> (and its <see cref="Refund"/> header and
    /// result lines) as a queue-able snapshot.</summary>
    public static ExchangeSnapshot From(ExchangeCredit credit)
    {
        // The header supplies almost every field; only the receipt number, ReasonCode and
        // IsTrainingMode are read from the credit itself.
        var refund = credit.Refund;
        // Only Total's currency code is kept, so Subtotal, TaxTotal and every line amount are
        // stored as bare minor units and rebuilt in that one currency. Optional ids go through ?.
        // so an absent one is stored as null, not as an empty string. The lines are copied with
        // ToList, so the snapshot holds its own list instead of a lazy query over the refund's
        // LineItems.
        return new ExchangeSnapshot(
            OriginalReceiptNumber: credit.OriginalReceiptNumber,
            RefundId: refund.Id.ToString(),
            MerchantId: refund.MerchantId.ToString(),
            LocationId: refund.LocationId.ToString(),
            TerminalId: refund.TerminalId.ToString(),
            EmployeeId: refund.EmployeeId.ToString(),
            ShiftId: refund.ShiftId?.ToString(),
            CustomerId: refund.CustomerId?.ToString(),
            OriginalTransactionId: refund.OriginalTransactionId?.ToString(),
            RefundType: refund.RefundType.ToString(),
            RefundNumber: refund.RefundNumber,
            Currency: refund.Total.Currency.IsoCode,
            SubtotalMinor: refund.Subtotal.MinorUnits,
            TaxTotalMinor: refund.TaxTotal.MinorUnits,
            TotalMinor: refund.Total.MinorUnits,
            RestockItems: refund.RestockItems,
            Reason: refund.Reason,
            ApprovedByEmployeeId: refund.ApprovedByEmployeeId?.ToString(),
            ClientRecordedAt: refund.ClientRecordedAt,
            IdempotencyKey: refund.IdempotencyKey.ToString(),
            Lines: refund.LineItems.Select(l => new ExchangeLineSnapshot(
                Id: l.Id.ToString(),
                OriginalLineItemId: l.OriginalLineItemId?.ToString(),
                ProductId: l.ProductId.ToString(),
                VariantId: l.VariantId.ToString(),
                ProductNameSnapshot: l.ProductNameSnapshot,
                VariantSkuSnapshot: l.VariantSkuSnapshot,
                Quantity: l.Quantity,
                UnitPriceMinor: l.UnitPrice.MinorUnits,
                LineSubtotalMinor: l.LineSubtotal.MinorUnits,
                LineTaxTotalMinor: l.LineTaxTotal.MinorUnits,
                LineTotalMinor: l.LineTotal.MinorUnits,
                Restocked: l.Restocked,
                Reason: l.Reason)).ToList(),
            ReasonCode: credit.ReasonCode,
            IsTrainingMode: credit.IsTrainingMode);
    }

    /// <summary>Rebuild the <see cref="ExchangeCredit"/> from this snapshot.
    /// Returns <c>null</c> if any stored string fails to parse back into its domain type (a
    /// corrupted queue document).</summary>
    public ExchangeCredit? ToCredit()
    {
        // Any failed parse aborts the whole rebuild. Only FormatException, ArgumentException and
        // InvalidOperationException are caught; any other exception still reaches the caller.
        try
        {
            // The currency is parsed once, before any ids. An unknown code therefore stops the
            // rebuild before any money value is created.
            var currency = Belrorel.Pos.Primitives.Currency.FromIso(Currency);
            // Each stored amount becomes Money in the snapshot's single currency, so a
            // SubtotalMinor of 1250 becomes Money(1250, currency). Header and lines share this
            // helper, so they cannot end up in different currencies.
            Money M(long minor) => new(minor, currency);

            // Kept in a local because each rebuilt line item's RefundId must point back to this
            // same header id.
            var refundId = Belrorel.Pos.Primitives.Ids.RefundId.Parse(RefundId);
            // Optional ids are parsed only when a string is present, so a null from From stays
            // null. RefundType is read with Enum.Parse by name, the reverse of the ToString in
            // From. A stored name that no longer exists in the enum raises ArgumentException, and
            // the method then returns null.
            var refund = new Refund
            {
                Id = refundId,
                MerchantId = Belrorel.Pos.Primitives.Ids.MerchantId.Parse(MerchantId),
                LocationId = Belrorel.Pos.Primitives.Ids.LocationId.Parse(LocationId),
                TerminalId = Belrorel.Pos.Primitives.Ids.TerminalId.Parse(TerminalId),
                EmployeeId = Belrorel.Pos.Primitives.Ids.EmployeeId.Parse(EmployeeId),
                ShiftId = ShiftId is null ? null : Belrorel.Pos.Primitives.Ids.ShiftId.Parse(ShiftId),
                CustomerId = CustomerId is null ? null : Belrorel.Pos.Primitives.Ids.CustomerId.Parse(CustomerId),
                OriginalTransactionId = OriginalTransactionId is null
                    ? null
                    : Belrorel.Pos.Primitives.Ids.TransactionId.Parse(OriginalTransactionId),
                RefundType = Enum.Parse<Domain.Common.RefundType>(RefundType),
                RefundNumber = RefundNumber,
                Subtotal = M(SubtotalMinor),
                TaxTotal = M(TaxTotalMinor),
                Total = M(TotalMinor),
                RestockItems = RestockItems,
                Reason = Reason,
                ApprovedByEmployeeId = ApprovedByEmployeeId is null
                    ? null
                    : Belrorel.Pos.Primitives.Ids.EmployeeId.Parse(ApprovedByEmployeeId),
                ClientRecordedAt = ClientRecordedAt,
                IdempotencyKey = Belrorel.Pos.Primitives.Ids.IdempotencyKey.Parse(IdempotencyKey),
            };
            // The ?? [] covers a stored document whose Lines came back null despite the
            // non-nullable type. In that case the refund is rebuilt with no line items instead of
            // failing. Lines are added in stored order.
            foreach (var l in Lines ?? [])
            {
                // Each line is tied to the header through refundId. Its amounts go through M, so a
                // line cannot carry a different currency from the header.
                refund.LineItems.Add(new RefundLineItem
                {
                    Id = Belrorel.Pos.Primitives.Ids.RefundLineItemId.Parse(l.Id),
                    RefundId = refundId,
                    OriginalLineItemId = l.OriginalLineItemId is null
                        ? null
                        : Belrorel.Pos.Primitives.Ids.TransactionLineItemId.Parse(l.OriginalLineItemId),
                    ProductId = Belrorel.Pos.Primitives.Ids.ProductId.Parse(l.ProductId),
                    VariantId = Belrorel.Pos.Primitives.Ids.ProductVariantId.Parse(l.VariantId),
                    ProductNameSnapshot = l.ProductNameSnapshot,
                    VariantSkuSnapshot = l.VariantSkuSnapshot,
                    Quantity = l.Quantity,
                    UnitPrice = M(l.UnitPriceMinor),
                    LineSubtotal = M(l.LineSubtotalMinor),
                    LineTaxTotal = M(l.LineTaxTotalMinor),
                    LineTotal = M(l.LineTotalMinor),
                    Restocked = l.Restocked,
                    Reason = l.Reason,
                });
            }

            // The refund and receipt number go to the constructor; ReasonCode and IsTrainingMode
            // are set afterwards. This mirrors From, which reads those two from the credit and not
            // from the refund.
            return new ExchangeCredit(refund, OriginalReceiptNumber)
            {
                ReasonCode = ReasonCode,
                IsTrainingMode = IsTrainingMode,
            };
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
        {
            // The partly built refund is discarded, and callers get null and must treat the stored
            // exchange as unusable.
            return null;
        }
    }
}
