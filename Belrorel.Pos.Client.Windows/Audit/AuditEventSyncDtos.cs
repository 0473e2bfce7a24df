/*
 * Shapes the upload payload: a batch carries the merchant, location and terminal ids once, and
 * each event carries its own id, type, time and optional details.
 */
namespace Belrorel.Pos.Client.Windows.Audit;

/// <summary>One append-only audit row as uploaded.</summary>
public sealed record AuditEventDto
{
    public required string Id { get; init; }
    public required string Type { get; init; }
    public required DateTimeOffset OccurredAt { get; init; }
    public string? EmployeeId { get; init; }
    public string? ApprovedByEmployeeId { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// A whole number in minor currency units, the same scale as the limitMinorUnits given to the
    /// approval prompt.
    /// </summary>
    public long? AmountMinor { get; init; }
    public string? ReceiptNumber { get; init; }
    public string? TransactionId { get; init; }
    public string? RefundId { get; init; }
    /// <summary>
    /// Carried on each event rather than on the batch, so one batch can mix training and live
    /// events.
    /// </summary>
    public bool IsTrainingMode { get; init; }
    public Dictionary<string, object?>? Details { get; init; }
}

/// <summary>One upload batch: append-only facts, stamped with the uploading terminal.</summary>
public sealed record AuditEventBatchRequest
{
    public required string MerchantId { get; init; }
    public required string LocationId { get; init; }
    public required string TerminalId { get; init; }

    public required IReadOnlyList<AuditEventDto> Events { get; init; }
}
