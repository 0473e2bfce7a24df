/*
 * One row per payment type in an end-of-day report, pairing sales and refund totals with a net
 * figure.
 */
namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// §5.4 CALC — per-tender breakdown row.
/// </summary>
public sealed record ZReportTenderLineDto
{
    /// <summary>Stable reference (<c>cash</c>, <c>card</c>, …) or a free-text label for <c>other</c>.</summary>
    public required string Tender { get; init; }

    public required long SalesTotalMinor { get; init; }

    public required long RefundsTotalMinor { get; init; }

    /// <summary>
    /// Stored as supplied; nothing here checks it against the two totals above.
    /// </summary>
    public required long NetMinor { get; init; }
}
