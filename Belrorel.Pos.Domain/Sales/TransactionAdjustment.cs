/*
 * Records one signed change to a sale's total made after the sale was recorded, with who recorded
 * it, who approved it and why. Refund-type adjustments also link the Refund. A 5.00 surcharge is
 * stored as +5.00 and a 2.00 discount as -2.00, so summing AmountChange over these two gives a net
 * change of +3.00.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sales;

public class TransactionAdjustment
{
    public required TransactionAdjustmentId Id { get; init; }
    public required TransactionId TransactionId { get; init; }
    public required TransactionAdjustmentType AdjustmentType { get; init; }

    /// <summary>
    /// Signed change to the transaction total: positive for surcharges, negative for discounts.
    /// Manager-gated via ApprovedByEmployeeId; PIN self-approval rejected (doc 5F.10e).
    /// </summary>
    public required Money AmountChange { get; init; }

    /// <summary>Set when AdjustmentType is refund.</summary>
    public RefundId? RefundId { get; init; }

    public required EmployeeId RecordedByEmployeeId { get; init; }
    public EmployeeId? ApprovedByEmployeeId { get; init; }
    public string? Reason { get; init; }
    public required DateTimeOffset RecordedAt { get; init; }

    // Navigation
    public Transaction Transaction { get; init; } = null!;
    public Refund? Refund { get; init; }
    public Employee RecordedBy { get; init; } = null!;
    public Employee? ApprovedBy { get; init; }
}
