/*
 * Immutable sync response for one completed sale, filled through an object initializer; with
 * nullable annotations disabled, only the required modifier forces a value, so ShiftId, CustomerId
 * and ServerRecordedAt may be left null.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// Record equality compares members with their default comparers, so the lists and dictionaries
/// match only when they are the same instances.
/// </summary>
public sealed record TransactionDetailResponse
{
    public required string Id { get; init; }
    public required string MerchantId { get; init; }
    public required string LocationId { get; init; }
    public required string TerminalId { get; init; }
    public required string EmployeeId { get; init; }
    public string ShiftId { get; init; }
    public string CustomerId { get; init; }
    public required long ReceiptNumber { get; init; }
    public required string Currency { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// Amounts are whole-number longs in the sale's Currency; nothing here checks that they add up
    /// to Total.
    /// </summary>
    public required long Subtotal { get; init; }
    public required long DiscountTotal { get; init; }
    public required long TaxTotal { get; init; }
    public required long TipTotal { get; init; }
    public required long Total { get; init; }
    public bool IsTaxInclusive { get; init; }
    public bool IsTrainingMode { get; init; }
    public required DateTimeOffset ClientRecordedAt { get; init; }
    /// <summary>
    /// Unlike ClientRecordedAt, this is optional, so a sale may carry no server timestamp.
    /// </summary>
    public DateTimeOffset? ServerRecordedAt { get; init; }
    public required IReadOnlyList<TransactionLineItemDto> LineItems { get; init; }
    public required IReadOnlyList<TransactionPaymentDto> Payments { get; init; }

    /// <summary>
    /// Quantity already refunded against each line item, keyed by line-item id.
    /// </summary>
    public required IReadOnlyDictionary<string, int> RefundedQuantityByLineItemId { get; init; }

    /// <summary>
    /// Amount refunded so far against each card payment, keyed by the payment id.
    /// Defaulted to an empty dictionary, never <c>null</c>.
    /// </summary>
    public IReadOnlyDictionary<string, long> CardRefundedByPaymentId { get; init; } = new Dictionary<string, long>();

    public required long NextRefundNumber { get; init; }
}
