/*
 * Refund totals for an end-of-day report, carrying a count with subtotal, tax and grand total but
 * no tip figure.
 */
namespace Belrorel.Pos.Contracts.Sync;

/// <summary>§5.4 — refund total (display magnitude, always positive). All minor units.</summary>
public sealed record ZReportRefundSummaryDto
{
    public required int Count { get; init; }

    public required long SubtotalMinor { get; init; }

    public required long TaxTotalMinor { get; init; }

    public required long GrandTotalMinor { get; init; }
}
