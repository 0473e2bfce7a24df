/*
 * Immutable records hold a shift-closing report's totals; because every property is required and
 * init-only, each figure must be supplied at construction, and records with equal figures compare
 * equal.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Application.Shifts;

public sealed record ZReportSalesSummary
{
    public required int Count { get; init; }

    public required Money Subtotal { get; init; }

    public required Money TaxTotal { get; init; }

    public required Money TipTotal { get; init; }

    public required Money GrandTotal { get; init; }
}

/// <summary>
/// Unlike the sales summary, this record has no tip total.
/// </summary>
public sealed record ZReportRefundSummary
{
    public required int Count { get; init; }

    public required Money Subtotal { get; init; }

    public required Money TaxTotal { get; init; }

    public required Money GrandTotal { get; init; }
}

public sealed record ZReportTenderLine
{
    public required TenderType Tender { get; init; }

    public required Money SalesTotal { get; init; }

    public required Money RefundsTotal { get; init; }

    /// <summary>
    /// Net is stored as supplied; nothing here derives it from the sales and refund totals.
    /// </summary>
    public required Money Net { get; init; }
}
