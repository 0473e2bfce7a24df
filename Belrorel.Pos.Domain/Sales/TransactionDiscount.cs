/*
 * Records one discount applied to a whole cart. DiscountType says whether PercentageBasisPoints or
 * FixedAmount holds the input, and AmountApplied holds the resulting money.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sales;

public class TransactionDiscount
{
    public required TransactionDiscountId Id { get; init; }
    public required TransactionId TransactionId { get; init; }
    public required DiscountType DiscountType { get; init; }

    /// <summary>Set when DiscountType is Percentage.</summary>
    public int? PercentageBasisPoints { get; init; }

    /// <summary>Set when DiscountType is Fixed.</summary>
    public Money? FixedAmount { get; init; }

    /// <summary>
    /// A 1000 basis-point (10%) discount on a 40.00 cart comes to 4.00, while a fixed 5.00 discount
    /// applies 5.00.
    /// </summary>
    public required Money AmountApplied { get; init; }
    public string? Reason { get; init; }
    public string? PromoCode { get; init; }
    /// <summary>
    /// Null when no approver was recorded.
    /// </summary>
    public EmployeeId? ApprovedByEmployeeId { get; init; }

    // Navigation
    public Transaction Transaction { get; init; } = null!;
    public Employee? ApprovedBy { get; init; }
}
