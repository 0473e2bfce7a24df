/*
 * Sales totals for an end-of-day report: a sale count plus subtotal, tax, tip and grand total in
 * minor units.
 */
namespace Belrorel.Pos.Contracts.Sync;

/// <summary>§5.4 CALC — net-of-refunds sales total. All minor units.</summary>
public sealed record ZReportSalesSummaryDto
{
    public required int Count { get; init; }

    public required long SubtotalMinor { get; init; }

    public required long TaxTotalMinor { get; init; }

    public required long TipTotalMinor { get; init; }

    public required long GrandTotalMinor { get; init; }
}
