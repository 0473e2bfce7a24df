/*
 * Builds sale-level discounts through two checked factories, Percent and Amount, each filling only
 * the field for its own type. AmountOff then turns either kind into a money amount on a given
 * total, always in that total's currency.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

/// <summary>
/// A sale-level discount. Basis points (1 = 0.01%) avoid decimals; the money amount rounds once at the end.
/// </summary>
public sealed record SaleDiscount
{
    public required DiscountType Type { get; init; }
    public int? PercentageBasisPoints { get; init; }
    public Money? FixedAmount { get; init; }
    public string? Reason { get; init; }
    public EmployeeId? ApprovedByEmployeeId { get; init; }

    public static SaleDiscount Percent(int basisPoints, string? reason = null, EmployeeId? approvedBy = null)
    {
        // The accepted range is 1 to 10,000 basis points; zero, negatives and anything above 100%
        // throw.
        if (basisPoints <= 0 || basisPoints > 10_000)
            throw new ArgumentOutOfRangeException(nameof(basisPoints), "A percentage discount is 0.01%–100%.");
        return new SaleDiscount { Type = DiscountType.Percentage, PercentageBasisPoints = basisPoints, Reason = reason, ApprovedByEmployeeId = approvedBy };
    }

    public static SaleDiscount Amount(Money amount, string? reason = null, EmployeeId? approvedBy = null)
    {
        if (amount.MinorUnits <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "A fixed discount must be positive.");
        return new SaleDiscount { Type = DiscountType.FixedAmount, FixedAmount = amount, Reason = reason, ApprovedByEmployeeId = approvedBy };
    }

    /// <summary>The discount amount on a given sale total, rounded half-away-from-zero and clamped to [0, total].</summary>
    public Money AmountOff(Money of)
    {
        // For example, 1,250 bp on 1,999 gives 249.875, which rounds to 250, and 5 bp on 1,000
        // gives exactly 0.5, which rounds up to 1. A fixed discount without FixedAmount counts as
        // 0.
        long raw = Type == DiscountType.Percentage
            ? (long)decimal.Round(of.MinorUnits * (decimal)PercentageBasisPoints.GetValueOrDefault() / 10_000m, 0, MidpointRounding.AwayFromZero)
            : FixedAmount?.MinorUnits ?? 0;
        // The discount never exceeds the total, so a fixed 5,000 on a 3,000 total yields 3,000. A
        // negative total caps it at 0.
        return new Money(Math.Clamp(raw, 0, Math.Max(0, of.MinorUnits)), of.Currency);
    }
}
