using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// Asks the cashier for a cart-level discount. The answer is an outcome, not a query about
/// current state, because "no override needed" and "the cashier dismissed the prompt" are
/// genuinely different — the first proceeds, the second aborts.
/// </summary>
public abstract record DiscountChoice
{
    /// <summary>Apply a discount.</summary>
    public sealed record Apply(
        DiscountType Type,
        int? PercentageBasisPoints,
        Money? FixedAmount,
        string? Reason) : DiscountChoice;

    /// <summary>Clear whatever discount was on the cart.</summary>
    public sealed record Remove : DiscountChoice;
}
