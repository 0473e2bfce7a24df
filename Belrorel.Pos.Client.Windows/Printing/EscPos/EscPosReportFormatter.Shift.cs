/*
 * Builds the byte stream for an X or Z shift report by driving an EscPosBuilder from top to
 * bottom. It writes a centered title and store block, then left-aligned shift times, then the
 * sales, refunds, per-tender and cash drawer sections. Denomination counts follow when present,
 * and a Z report adds sign-off lines before the final cut. Small helpers format timestamps, tender
 * names and denomination rows, and nothing is shared between calls.
 */
using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

public static partial class EscPosReportFormatter
{
    /// <summary>
    /// Formats an X (mid-shift) or Z (end-of-shift) report: shift counts, tender breakdown,
    /// taxes, tips, and the cash drawer reconciliation. The Z report also leaves room to
    /// sign off.
    /// </summary>
    public static byte[] FormatShiftReport(
        ZReport report,
        ShiftReportKind kind,
        PrintHeader header,
        int columns = EscPosReceiptFormatter.PaperColumns,
        DateTimeOffset? printedAt = null)
    {
        // The column count goes to the builder, which lays out the TwoColumn rows against it; 48
        // is used when the caller passes none.
        var b = new EscPosBuilder(columns);

        b.Center();
        // Any kind other than Z prints as an X report.
        b.Text(kind == ShiftReportKind.Z ? "Z REPORT" : "X REPORT", EscPosSize.DoubleBoth);
        b.Text(kind == ShiftReportKind.Z ? "Shift closed" : "Shift so far (not closed)");
        b.Blank();
        b.Bold(header.StoreName);
        b.Text(header.LocationName);
        // Switches alignment back to left for everything below the title block.
        b.Left().Blank();
        b.Text("Terminal: " + header.TerminalName);
        // Skipped when the employee name is null or empty.
        if (header.EmployeeName is { Length: > 0 })
        {
            b.Text("Printed by: " + header.EmployeeName);
        }

        b.Text("Opened:  " + Stamp(report.OpenedAt));
        // An open shift has no close time yet, so a dash is printed instead.
        b.Text("Closed:  " + (report.ClosedAt is { } closed ? Stamp(closed) : "-"));
        // Falls back to the current time when the caller passes no print time.
        b.Text("Printed: " + Stamp(printedAt ?? DateTimeOffset.Now));

        b.Separator();
        b.Bold("SALES");
        // Counts are formatted with the invariant culture, so the digits do not depend on the
        // terminal's culture settings.
        b.TwoColumn("Sales", report.Sales.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        b.TwoColumn("Subtotal", report.Sales.Subtotal.ToString());
        b.TwoColumn("Tax", report.Sales.TaxTotal.ToString());
        b.TwoColumn("Tips", report.Sales.TipTotal.ToString());
        b.TwoColumn("Gross sales", report.Sales.GrandTotal.ToString(), EscPosEmphasis.Bold);

        b.Blank();
        b.Bold("REFUNDS");
        b.TwoColumn("Refunds", report.Refunds.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        b.TwoColumn("Refunded", report.Refunds.GrandTotal.ToString(), EscPosEmphasis.Bold);

        b.Separator();
        b.Bold("TENDERS");
        // With no tenders the heading gets a None line, and the loop below writes nothing.
        if (report.Tenders.Count == 0)
        {
            b.Text("None");
        }

        foreach (var tender in report.Tenders)
        {
            // Each tender shows its net amount on its own row, followed by the sales and refunds
            // that make it up.
            b.TwoColumn(TenderLabel(tender.Tender), tender.Net.ToString());
            b.TwoColumn("  sales", tender.SalesTotal.ToString());
            b.TwoColumn("  refunds", "-" + tender.RefundsTotal);
        }

        b.Separator();
        b.Bold("CASH DRAWER");
        b.TwoColumn("Opening float", report.Cash.OpeningFloat.ToString());
        b.TwoColumn("Cash sales", report.Cash.CashSales.ToString());
        // Money leaving the drawer is marked by putting a minus in front of the amount's text, not
        // by negating the value.
        b.TwoColumn("Cash refunds", "-" + report.Cash.CashRefunds);
        b.TwoColumn("Pay ins", report.Cash.PayInsTotal.ToString());
        b.TwoColumn("Pay outs", "-" + report.Cash.PayOutsTotal);
        b.TwoColumn("Drops", "-" + report.Cash.DropsTotal);
        b.TwoColumn("Expected in drawer", report.Cash.ExpectedClosing.ToString(), EscPosEmphasis.Bold);
        // The counted amount appears only once a closing count exists.
        if (report.Cash.CountedClosing is { } counted)
        {
            b.TwoColumn("Counted", counted.ToString());
        }

        if (report.Cash.Variance is { } variance)
        {
            // The sign of the variance picks the label: 250 minor units gives Over, -250 gives
            // Short, and 0 gives Even.
            var side = variance.MinorUnits > 0 ? "Over" : variance.MinorUnits < 0 ? "Short" : "Even";
            b.TwoColumn($"Variance ({side})", variance.ToString(), EscPosEmphasis.Bold);
        }

        b.TwoColumn("No sales", report.NoSaleCount.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // Each count block is left out entirely when its list is null or empty.
        WriteCounts(b, "Opening count", report.OpeningDenominations);
        WriteCounts(b, "Closing count", report.ClosingDenominations);

        if (kind == ShiftReportKind.Z)
        {
            // Room to sign the paper off at the end of close.
            b.Blank(2);
            b.Text("Counted by: ______________________");
            b.Blank();
            b.Text("Manager:    ______________________");
        }

        // The cut is appended last, so the returned bytes end with it.
        return b.Cut().ToArray();
    }

    /// <summary>
    /// Writes one row per denomination actually counted; entries with a zero count are skipped
    /// after the title.
    /// </summary>
    private static void WriteCounts(
        EscPosBuilder b,
        string title,
        IReadOnlyList<ZReportDenomination>? counts)
    {
        if (counts is not { Count: > 0 })
        {
            return;
        }

        b.Blank().Bold(title);
        foreach (var count in counts.Where(c => c.Count > 0))
        {
            var label = new Shifts.Denomination(count.Kind, count.ValueMinor).Label;
            // The row total is the face value in minor units times the count, built as US dollars;
            // three of a 500 minor-unit denomination give 1500 minor units.
            b.TwoColumn($"{count.Count} x {label}", Money.Usd(count.ValueMinor * count.Count).ToString());
        }
    }

    private static string Stamp(DateTimeOffset at)
    {
        // Converts to the terminal's local time zone and formats with the invariant culture, so
        // every stamp has the same year-month-day hour:minute layout, to the minute.
        return at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string TenderLabel(Domain.Common.TenderType tender)
    {
        // Known tender types get readable labels, and any other value falls back to the enum's own
        // name.
        return tender switch
        {
            Domain.Common.TenderType.Cash => "Cash",
            Domain.Common.TenderType.Card => "Card",
            Domain.Common.TenderType.GiftCard => "Gift card",
            Domain.Common.TenderType.StoreCredit => "Store credit",
            Domain.Common.TenderType.Exchange => "Exchange credit",
            Domain.Common.TenderType.Check => "Check",
            _ => tender.ToString()
        };
    }
}
