namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// 200 OK body returned by <c>GET /api/v1/z-reports/{shift_id}</c>.
/// Carries the server's per-shift aggregate as a single immutable
/// snapshot; idempotency = (<see cref="ShiftId"/>,
/// <see cref="ClosedAt"/>).
/// </summary>
/// <remarks>
/// BR-21 amendment: VOID and NO_SALE rows live in the same
/// <c>transaction</c> stream but never count toward the sales /
/// refund totals, and never contribute to expected cash.
/// </remarks>
public sealed record ZReportResponse
{
    /// <summary>Server-side id of the shift this Z describes.</summary>
    public required string ShiftId { get; init; }

    /// <summary>UUIDv7 of the employee who opened the shift.</summary>
    public required string OpenedByEmployeeId { get; init; }

    /// <summary>UUIDv7 of the employee who closed the shift, or
    /// null when <see cref="ClosedAt"/> is null (still open).</summary>
    public string? ClosedByEmployeeId { get; init; }

    /// <summary>UTC instant the shift was opened on the issuing store.</summary>
    public required DateTimeOffset OpenedAt { get; init; }

    /// <summary>UTC instant the shift was closed; null for an open shift.</summary>
    public DateTimeOffset? ClosedAt { get; init; }

    /// <summary>Store-level base currency (ISO-4217).</summary>
    public required string Currency { get; init; }

    /// <summary>Cash reconciliation roll-up (opening + in − out = expected).</summary>
    public required ZReportCashSummaryDto Cash { get; init; }

    /// <summary>Sales totals (tax / total / count).</summary>
    public required ZReportSalesSummaryDto Sales { get; init; }

    /// <summary>Refund totals — kept on a separate line so the
    /// freelancer sees refund drift independently of sales.</summary>
    public required ZReportRefundSummaryDto Refunds { get; init; }

    /// <summary>Per-tender totals, ascending by enum code.</summary>
    public required IReadOnlyList<ZReportTenderLineDto> Tenders { get; init; }

    /// <summary>Count of NO_SALE transactions on the shift; informational
    /// only (the workstation reports these as a count line, not as
    /// receipts).</summary>
    public required int NoSaleCount { get; init; }

    /// <summary>
    /// Physical-count detail of the opening float (denomination → count),
    /// surfaced so the workstation can render a "you had N × $denom at
    /// open" line under "Beginning Balance". Absent for float-only shifts
    /// (no denomination count) — the value-based decode in
    /// <see cref="ZReportResponse"/>'s conversion contributes no entries.
    /// </summary>
    public IReadOnlyList<DenominationCountDto>? OpeningDenominations { get; init; }

    /// <summary>
    /// Physical-count detail captured at close (denomination → count),
    /// surfaced so the workstation can render a "you counted N × $denom
    /// at close" line under "Cash Sales" / "Cash Back" or alongside
    /// "Expected Cash In Drawer". Absent for float-only closes.
    /// </summary>
    public IReadOnlyList<DenominationCountDto>? ClosingDenominations { get; init; }
}
