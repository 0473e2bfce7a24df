/*
 * Builds the server's refund upload request from a Refund aggregate and optional cashier-entered
 * extras, producing a new request and leaving the refund untouched. ToRequest copies the header,
 * turning ids and enums into strings and money into minor-unit integers, then maps each line item
 * and each payment through private helpers. Payments go through an overload that adds gift card
 * target details found by the payment's id in the extras.
 */
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Refunds;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>
/// Maps a locally persisted refund into the wire type for
/// <c>PUT /api/sync/refund</c>.
/// </summary>
internal static class RefundSyncMapper
{
    /// <summary>
    /// Maps a refund aggregate, with the cashier-entered context the domain entity
    /// deliberately does not keep. The extras record travels only into the
    /// resulting <see cref="RefundSyncRequest"/>.
    /// </summary>
    /// <param name="refund">The refund to upload.</param>
    /// <param name="extras">Wire extras, typically from
    /// <c>new RefundWireExtras(...)</c>. May be <c>null</c>.</param>
    /// <returns>The wire request.</returns>
    public static RefundSyncRequest ToRequest(
        Refund refund, RefundWireExtras? extras = null)
    {
        // Only Total supplies the currency code; Subtotal and TaxTotal go as bare minor units.
        // Optional ids use ?. so a missing ShiftId, CustomerId, OriginalTransactionId or approver
        // becomes null instead of a string. With no extras, ReasonCode is null and IsTrainingMode
        // is false. ToList materializes both collections so the request holds no deferred query
        // over the aggregate.
        return new RefundSyncRequest
        {
            Id = refund.Id.ToString(),
            MerchantId = refund.MerchantId.ToString(),
            LocationId = refund.LocationId.ToString(),
            TerminalId = refund.TerminalId.ToString(),
            EmployeeId = refund.EmployeeId.ToString(),
            ShiftId = refund.ShiftId?.ToString(),
            CustomerId = refund.CustomerId?.ToString(),
            OriginalTransactionId = refund.OriginalTransactionId?.ToString(),
            RefundType = refund.RefundType.ToString(),
            RefundNumber = refund.RefundNumber,
            Currency = refund.Total.Currency.IsoCode,
            Subtotal = refund.Subtotal.MinorUnits,
            TaxTotal = refund.TaxTotal.MinorUnits,
            Total = refund.Total.MinorUnits,
            RestockItems = refund.RestockItems,
            Reason = refund.Reason,
            ReasonCode = extras?.ReasonCode,
            IsTrainingMode = extras?.IsTrainingMode ?? false,
            ApprovedByEmployeeId = refund.ApprovedByEmployeeId?.ToString(),
            ClientRecordedAt = refund.ClientRecordedAt,
            IdempotencyKey = refund.IdempotencyKey.ToString(),
            LineItems = refund.LineItems.Select(MapLineItem).ToList(),
            Payments = refund.Payments
                .Select(p => MapPayment(p, extras))
                .ToList(),
        };
    }

    /// <summary>
    /// Only ids and money values are converted; quantity, the restock flag, snapshots and reason
    /// are copied unchanged.
    /// </summary>
    private static RefundLineItemDto MapLineItem(RefundLineItem l) => new()
    {
        Id = l.Id.ToString(),
        OriginalLineItemId = l.OriginalLineItemId?.ToString(),
        ProductId = l.ProductId.ToString(),
        VariantId = l.VariantId.ToString(),
        ProductNameSnapshot = l.ProductNameSnapshot,
        VariantSkuSnapshot = l.VariantSkuSnapshot,
        Quantity = l.Quantity,
        UnitPrice = l.UnitPrice.MinorUnits,
        LineSubtotal = l.LineSubtotal.MinorUnits,
        LineTaxTotal = l.LineTaxTotal.MinorUnits,
        LineTotal = l.LineTotal.MinorUnits,
        Restocked = l.Restocked,
        Reason = l.Reason,
    };

    /// <summary>
    /// Maps one refund payment, attaching the gift card target when the
    /// caller supplied one for this payment's local row id.
    /// </summary>
    private static RefundPaymentDto MapPayment(RefundPayment p, RefundWireExtras? extras)
    {
        // The plain mapping is built first, so a payment with no gift card leg comes out exactly
        // as the extras-free overload makes it.
        var dto = MapPayment(p);
        // A null dictionary and a missing key both fall through. The key is the typed payment id,
        // not its string form. Example: a leg with both id and code yields GiftCardId set and
        // GiftCardCode null, and a leg with only a code yields the code with GiftCardId null.
        if (extras?.GiftCardLegs is null
            || !extras.GiftCardLegs.TryGetValue(p.Id, out var leg))
        {
            return dto;
        }

        // A canonical id supersedes the code.
        return dto with
        {
            GiftCardId = leg.GiftCardId,
            GiftCardCode = leg.GiftCardId is null ? leg.GiftCardCode : null,
        };
    }

    /// <summary>
    /// Amount goes as minor units, TenderType as the enum name, and Status, ProcessorReference and
    /// RecordedAt are copied unchanged.
    /// </summary>
    private static RefundPaymentDto MapPayment(RefundPayment p) => new()
    {
        Id = p.Id.ToString(),
        OriginalPaymentId = p.OriginalPaymentId?.ToString(),
        TenderType = p.TenderType.ToString(),
        Amount = p.Amount.MinorUnits,
        Status = p.Status,
        ProcessorReference = p.ProcessorReference,
        IdempotencyKey = p.IdempotencyKey.ToString(),
        RecordedAt = p.RecordedAt,
    };
}
