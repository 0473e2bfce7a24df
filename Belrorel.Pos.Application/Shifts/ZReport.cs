/*
 * Defines immutable end-of-shift report data. A ZReport record ties shift identity and open and
 * close times to a cash reconciliation block, sales and refund summaries, per-tender totals, a
 * no-sale count and denomination counts. These types only hold data and compute no totals, so
 * whatever builds a report must supply consistent figures. Members marked required must be set in
 * the object initializer, and optional ones stay null when not set.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Shifts;

/// <summary>
/// End-of-shift Z read: everything the till needs to reconcile cash and the
/// manager needs to close books.
/// </summary>
public sealed record ZReport
{
    /// <summary>
    /// Because ZReport is a record, it compares by property values, but its list properties compare
    /// by reference, so two reports holding equal contents in separate lists are not equal.
    /// </summary>
    public required ShiftId ShiftId { get; init; }
    public required EmployeeId OpenedByEmployeeId { get; init; }
    /// <summary>
    /// The closing employee and closing time are optional and stay null unless the builder sets
    /// them.
    /// </summary>
    public EmployeeId? ClosedByEmployeeId { get; init; }
    public required DateTimeOffset OpenedAt { get; init; }
    public DateTimeOffset? ClosedAt { get; init; }

    public required ZReportCashSummary Cash { get; init; }
    public required ZReportSalesSummary Sales { get; init; }
    public required ZReportRefundSummary Refunds { get; init; }

    /// <summary>Non-cash tender totals (card/MBWay/…), one line per kind.</summary>
    public required IReadOnlyList<ZReportTenderLine> Tenders { get; init; }

    /// <summary>Count of no-sale drawer popups this shift.</summary>
    public required int NoSaleCount { get; init; }

    /// <summary>Float denominations recorded at shift open.</summary>
    public IReadOnlyList<ZReportDenomination> OpeningDenominations { get; init; }

    /// <summary>Cash count by note/coin denomination at close. Null for
    /// blind-count shifts.</summary>
    public IReadOnlyList<ZReportDenomination>? ClosingDenominations { get; init; }
}

/// <summary>One note/coin denomination line on the Z read (float + closing count).</summary>
public sealed record ZReportDenomination(string Kind, long ValueMinor, int Count);

/// <summary>
/// The cash reconciliation block. CountedClosing/Variance are null for
/// blind-count shifts.
/// </summary>
public sealed record ZReportCashSummary
{
    /// <summary>
    /// ExpectedClosing is supplied by the caller and is not derived here from the float, sales,
    /// refunds, pay-ins, pay-outs or drops.
    /// </summary>
    public required Money OpeningFloat { get; init; }
    public required Money CashSales { get; init; }
    public required Money CashRefunds { get; init; }
    public required Money PayInsTotal { get; init; }
    public required Money PayOutsTotal { get; init; }
    public required Money DropsTotal { get; init; }
    public required Money ExpectedClosing { get; init; }

    /// <summary>Null for blind-count shifts (no number entered at close).</summary>
    public Money? CountedClosing { get; init; }

    /// <summary>CountedClosing − ExpectedClosing; null for blind-count shifts.</summary>
    public Money? Variance { get; init; }
}
