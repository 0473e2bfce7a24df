/*
 * Line-level counterpart of TransactionDiscount, attached to one TransactionLineItem through
 * LineItemId; unlike the cart discount it carries no promo code.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sales;

public class TransactionLineDiscount
{
    public required TransactionLineDiscountId Id { get; init; }
    public required TransactionLineItemId LineItemId { get; init; }
    public required DiscountType DiscountType { get; init; }

    /// <summary>
    /// Follows the same rule as the cart discount: filled for percentage discounts, with
    /// FixedAmount filled for fixed ones.
    /// </summary>
    public int? PercentageBasisPoints { get; init; }
    public Money? FixedAmount { get; init; }

    public required Money AmountApplied { get; init; }
    public string? Reason { get; init; }
    public EmployeeId? ApprovedByEmployeeId { get; init; }

    // Navigation
    public TransactionLineItem LineItem { get; init; } = null!;
    public Employee? ApprovedBy { get; init; }
}
