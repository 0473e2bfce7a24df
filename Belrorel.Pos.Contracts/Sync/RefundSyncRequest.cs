/*
 * Defines the JSON wire shape of one refund sent from a terminal: a header record with identity,
 * totals, approval and an idempotency key, which holds the refund lines and payments. Every
 * required member must be set when an instance is built, and System.Text.Json writes all members
 * except two that can be left out.
 */
using System.Text.Json.Serialization;

namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// Sync envelope for pushing a refund (full or partial) from an offline terminal
/// to the cloud. A single request represents one refund transaction, including
/// all refund line items and payments.
///
/// Idempotency is carried by <see cref="IdempotencyKey"/>.
/// </summary>
public sealed record RefundSyncRequest
{
    // Identity
    public required string Id { get; init; }
    public required string MerchantId { get; init; }
    public required string LocationId { get; init; }
    public required string TerminalId { get; init; }
    public required string EmployeeId { get; init; }

    public string? ShiftId { get; init; }
    public string? CustomerId { get; init; }
    public string? OriginalTransactionId { get; init; }

    public required string RefundType { get; init; }
    public required long RefundNumber { get; init; }
    public required string Currency { get; init; }

    public required long Subtotal { get; init; }
    public required long TaxTotal { get; init; }
    public required long Total { get; init; }

    /// <summary>
    /// Not derived from the lines' Restocked flags, so the sender sets the two independently.
    /// </summary>
    public bool RestockItems { get; init; }
    public string? Reason { get; init; }

    /// <summary>
    /// Left out of the written JSON when null, and a missing field reads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReasonCode { get; init; }

    /// <summary>
    /// WhenWritingDefault drops the property when it is false, so only true is ever written, and a
    /// missing field reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsTrainingMode { get; init; }

    public string? ApprovedByEmployeeId { get; init; }

    public required DateTimeOffset ClientRecordedAt { get; init; }
    public required string IdempotencyKey { get; init; }

    public required IReadOnlyList<RefundLineItemDto> LineItems { get; init; }
    public required IReadOnlyList<RefundPaymentDto> Payments { get; init; }
}

/// <summary>
/// A single refund line on the wire. References the originating sale line via
/// <see cref="OriginalLineItemId"/>.
/// </summary>
public sealed record RefundLineItemDto
{
    public required string Id { get; init; }
    /// <summary>
    /// Nullable, so a refund line can be sent with no link to a sale line.
    /// </summary>
    public string? OriginalLineItemId { get; init; }
    public required string ProductId { get; init; }
    public required string VariantId { get; init; }

    public required string ProductNameSnapshot { get; init; }
    public required string VariantSkuSnapshot { get; init; }

    public required int Quantity { get; init; }
    public required long UnitPrice { get; init; }
    public required long LineSubtotal { get; init; }
    public required long LineTaxTotal { get; init; }
    public required long LineTotal { get; init; }

    public bool Restocked { get; init; }
    public string? Reason { get; init; }
}
