/*
 * Carries sale totals that were computed elsewhere, and Total is not checked against the other
 * amounts.
 */
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>
/// Pure sale-totals view-model: subtotal, discount, tax (with optional per-rate
/// <see cref="TaxLines"/>, empty by default), tip and the sale total, each as
/// <c>Money</c>.
/// </summary>
public sealed record ReceiptTotals
{
    public required Money Subtotal { get; init; }

    public required Money DiscountTotal { get; init; }

    public required Money TaxTotal { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so a renderer can loop over it when no per-rate
    /// lines are given.
    /// </summary>
    public IReadOnlyList<ReceiptTaxLine> TaxLines { get; init; } = [];

    public required Money TipTotal { get; init; }

    public required Money Total { get; init; }
}
