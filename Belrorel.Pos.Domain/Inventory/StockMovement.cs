/*
 * Records one change to a variant's stock at a location: the signed change, the quantity before
 * and after, and optionally the sale, refund and employee behind it. Every field is init-only, so
 * rows are never edited.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Inventory;

public class StockMovement
{
    public required StockMovementId Id { get; init; }
    public required LocationId LocationId { get; init; }
    public required ProductVariantId VariantId { get; init; }
    public required StockMovementType MovementType { get; init; }

    /// <summary>Signed.</summary>
    public required int QuantityChange { get; init; }

    /// <summary>
    /// For a sale of 3 from 5 on hand the row reads before 5, change -3, after 2.
    /// </summary>
    public required int QuantityBefore { get; init; }
    public required int QuantityAfter { get; init; }
    public TransactionId? RelatedTransactionId { get; init; }
    public RefundId? RelatedRefundId { get; init; }
    /// <summary>
    /// Nullable, so a movement can be recorded with no employee attached.
    /// </summary>
    public EmployeeId? RecordedByEmployeeId { get; init; }
    public string? Reason { get; init; }
    public required DateTimeOffset RecordedAt { get; init; }

    // Navigation
    public Transaction? RelatedTransaction { get; init; }
    public Refund? RelatedRefund { get; init; }
    public Employee? RecordedBy { get; init; }
}
