/*
 * Describes one completed sale as an immutable record sent from a terminal: identifiers,
 * whole-number money totals, a client timestamp and the lists that make up the sale. Required
 * members must be set in the object initializer or the code does not compile, and init fixes every
 * value after that.
 */
namespace Belrorel.Pos.Contracts.Sync;

public sealed record TransactionSyncRequest
{
    public required string Id { get; init; }
    public required string MerchantId { get; init; }
    public required string LocationId { get; init; }
    public required string TerminalId { get; init; }
    public required string EmployeeId { get; init; }
    public string? ShiftId { get; init; }
    public string? CustomerId { get; init; }
    public required long ReceiptNumber { get; init; }
    public required string Currency { get; init; }
    public required string Status { get; init; }
    public required long Subtotal { get; init; }
    public required long DiscountTotal { get; init; }
    public required long TaxTotal { get; init; }
    public required long TipTotal { get; init; }
    public required long Total { get; init; }
    public bool IsTaxInclusive { get; init; }
    public bool IsTrainingMode { get; init; }
    public required DateTimeOffset ClientRecordedAt { get; init; }
    public required string IdempotencyKey { get; init; }
    public required IReadOnlyList<TransactionLineItemDto> LineItems { get; init; }
    public required IReadOnlyList<TransactionPaymentDto> Payments { get; init; }
    /// <summary>
    /// Unlike the required lists, these may be null, so readers must handle both null and empty.
    /// </summary>
    public IReadOnlyList<DiscountDto>? Discounts { get; init; }
    public IReadOnlyList<TaxAmountDto>? Taxes { get; init; }
}
