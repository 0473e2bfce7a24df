/*
 * Groups the identifiers, receipt number, terminal time and idempotency key needed to complete a
 * sale into one immutable record, with shift, tip, customer and training mode left optional.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

// The details, besides the cart itself, that a sale is completed with.
public sealed record SaleCompletionContext
{
    public required MerchantId MerchantId { get; init; }

    public required LocationId LocationId { get; init; }

    public required TerminalId TerminalId { get; init; }

    public required EmployeeId EmployeeId { get; init; }

    public ShiftId? ShiftId { get; init; }

    public required long ReceiptNumber { get; init; }

    // When the sale happened, according to the issuing terminal's own clock.
    public required DateTimeOffset ClientRecordedAt { get; init; }

    public required IdempotencyKey IdempotencyKey { get; init; }

    /// <summary>
    /// Null means the sale carries no tip, which is kept apart from the cart lines.
    /// </summary>
    public Money? Tip { get; init; }

    public CustomerId? CustomerId { get; init; }

    public bool IsTrainingMode { get; init; }
}
