/*
 * Describes one payment recorded against a refund, as the client sends it when syncing. Gift-card
 * fields appear in the JSON only when they are set.
 */
using System.Text.Json.Serialization;

namespace Belrorel.Pos.Contracts.Sync;

public sealed record RefundPaymentDto
{
    public required string Id { get; init; }

    public string? OriginalPaymentId { get; init; }

    public required string TenderType { get; init; }

    public required long Amount { get; init; }

    public required string Status { get; init; }

    public string? ProcessorReference { get; init; }

    public required string IdempotencyKey { get; init; }

    public required DateTimeOffset RecordedAt { get; init; }

    /// <summary>
    /// Null gift-card values are left out of the written JSON entirely rather than written as null,
    /// so non-gift-card tenders carry neither key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GiftCardId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GiftCardCode { get; init; }
}
