/*
 * Record that turns one past sale and its refund status into display strings.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

public sealed record RecentSale(
    TransactionId TransactionId, string Receipt, string When, string Items, Money Total, long RefundedMinor)
{
    public string TotalText => Total.ToString();

    /// <summary>
    /// A positive refund is required, so a zero-total sale with nothing refunded is not fully
    /// refunded, while 1000 refunded of 1000 is.
    /// </summary>
    public bool IsFullyRefunded => RefundedMinor > 0 && RefundedMinor >= Total.MinorUnits;

    public string RefundState => RefundedMinor <= 0 ? string.Empty : IsFullyRefunded ? "Refunded" : "Partly refunded";

    public string Tenders { get; init; } = string.Empty;

    public string? RefundReasons { get; init; }

    /// <summary>
    /// Null reasons give empty text rather than empty parentheses.
    /// </summary>
    public string RefundReasonText => RefundReasons is null ? string.Empty : "(" + RefundReasons + ")";
}
