/*
 * Carries the server's reply to a refund sync: the refund number the server assigned, the server's
 * timestamp, and one result per refund payment.
 */
namespace Belrorel.Pos.Contracts.Sync;

public sealed record RefundSyncResponse
{
    public required string Id { get; init; }

    public required long RefundNumber { get; init; }

    public required DateTimeOffset ServerRecordedAt { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a reply that omits payments yields an empty list instead of
    /// null.
    /// </summary>
    public IReadOnlyList<RefundPaymentResultDto> Payments { get; init; } = Array.Empty<RefundPaymentResultDto>();
}

public sealed record RefundPaymentResultDto
{
    public required string Id { get; init; }

    public required string TenderType { get; init; }

    public required long Amount { get; init; }

    public required string Status { get; init; }

    public string? ProcessorReference { get; init; }
}
