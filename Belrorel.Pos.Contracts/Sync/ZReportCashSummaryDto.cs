/*
 * Cash-drawer reconciliation figures for one end-of-day report, held as long minor units with no
 * arithmetic of their own.
 */
namespace Belrorel.Pos.Contracts.Sync;

/// <summary>§5.4 CALC — cash-drawer reconciliation. All minor units.</summary>
public sealed record ZReportCashSummaryDto
{
    public required long OpeningFloatMinor { get; init; }

    public required long CashSalesMinor { get; init; }

    public required long CashRefundsMinor { get; init; }

    public required long PayInsTotalMinor { get; init; }

    public required long PayOutsTotalMinor { get; init; }

    public required long DropsTotalMinor { get; init; }

    public required long ExpectedClosingMinor { get; init; }

    /// <summary>
    /// Nullable, unlike the required members above, so a report can be built without a counted
    /// amount.
    /// </summary>
    public long? CountedClosingMinor { get; init; }

    /// <summary>
    /// Also nullable, and stored as given rather than derived from the counted and expected
    /// amounts.
    /// </summary>
    public long? VarianceMinor { get; init; }
}
