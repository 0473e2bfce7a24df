/*
 * Turns a closed shift's report into pre-formatted strings for the screen, and can send the report
 * to an optional printer. The constructor stores the report, the printer and the header. Every
 * text property reads from the report each time it is read, so nothing is cached. Printing always
 * goes through PrintAsync, started either by the Print command or by StartAutoPrintAsync.
 * IsPrinting and PrintMessage are the state that PrintAsync shares with the view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Printing.EscPos;
using Belrorel.Pos.Client.Windows.Shifts;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// The Z-report: the report shown when a shift closes. It lists the cash
/// movements, the float counts, sales, refunds, tips and totals by tender.
/// </summary>
public partial class ZReportViewModel : ObservableObject
{
    private readonly NavigationService _navigation;
    /// <summary>
    /// Optional: when it is null, CanPrint is false and PrintAsync returns at once.
    /// </summary>
    private readonly IPrinterService? _printer;
    /// <summary>
    /// When this is null, PrintAsync builds a fallback header with placeholder store and terminal
    /// names.
    /// </summary>
    private readonly PrintHeader? _header;

    [ObservableProperty]
    private string? _printMessage;

    [ObservableProperty]
    private bool _isPrinting;

    public ZReportViewModel(
        ZReport report,
        NavigationService navigation,
        IPrinterService? printer = null,
        PrintHeader? header = null)
    {
        _navigation = navigation;
        _printer = printer;
        _header = header;
        Report = report;
    }

    /// <summary>
    /// Whether a printer service was injected. The toolbar hides the Print button
    /// when this is false so the buttons don't lie about a service that isn't wired.
    /// </summary>
    public bool CanPrint => _printer is not null;

    /// <summary>
    /// Runs the configured AutoPrint path when this report appears. A no-op when
    /// no printer was injected, it has no settings, or its settings leave AutoPrint off.
    /// </summary>
    public Task StartAutoPrintAsync() =>
        _printer?.Settings?.AutoPrint == true ? PrintAsync() : Task.CompletedTask;

    /// <summary>Sends the report to the printer (or the printer's saved-file fallback).</summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        // A call made while a print is in flight, such as a button press during an auto-print,
        // returns without changing the message.
        if (_printer is null || IsPrinting)
        {
            return;
        }

        IsPrinting = true;
        // Clears the last outcome so an old message isn't shown during the new attempt.
        PrintMessage = null;
        try
        {
            var header = _header
                ?? new PrintHeader { StoreName = "DalteVex", TerminalName = "This terminal" };
            // ConfigureAwait(true) resumes on the captured context, so the setters below run back
            // on the UI thread.
            var result = await _printer
                .PrintShiftReportAsync(Report, ShiftReportKind.Z, header)
                .ConfigureAwait(true);
            // On success the wording depends on Settings.IsConfigured: a configured printer gives
            // the printed message, otherwise the saved-to-file one.
            PrintMessage = result.IsSuccess
                ? _printer.Settings.IsConfigured
                    ? "Z report printed."
                    : "No printer set up: Z report saved to a file."
                : $"The Z report didn't print: {result.ErrorMessage} Press Print to try again.";
        }
        catch (Exception ex)
        {
            // Exceptions become a message here instead of reaching the command or the auto-print
            // caller.
            PrintMessage = $"The Z report didn't print: {ex.Message}";
        }
        finally
        {
            // Reset in finally so a failed print never leaves later prints blocked by the guard.
            IsPrinting = false;
        }
    }

    public ZReport Report { get; }

    public string ShiftIdText => Report.ShiftId.ToString();

    public string OpenedAtText => Report.OpenedAt.LocalDateTime.ToString("g");

    public string ClosedAtText => Report.ClosedAt?.LocalDateTime.ToString("g") ?? "—";

    /// <summary>
    /// For example, a shift opened at 09:00 and closed at 17:45 shows 8:45; a shift that is still
    /// open shows a dash.
    /// </summary>
    public string DurationText =>
        Report.ClosedAt is { } closed ? (closed - Report.OpenedAt).ToString(@"h\:mm") : "—";

    public string OpeningFloatText => Report.Cash.OpeningFloat.ToString();

    // ── The counted float (by-denomination shifts) ─────────────────────────

    /// <summary>
    /// The opening and closing counts, described for display — how many of
    /// which note was left in the till. Empty for a shift that opened and
    /// closed without a count, so the report simply doesn't show the lines.
    /// </summary>
    public string CountsText => string.Join(
        Environment.NewLine,
        new[]
        {
            Describe("Opening count", Report.OpeningDenominations),
            Describe("Closing count", Report.ClosingDenominations)
        }.Where(line => line is not null));

    /// <summary>Whether either count was taken — drives the Counted section.</summary>
    public bool HasCounts => CountsText.Length > 0;

    /// <summary>
    /// Returns null for a missing or empty list, so the Where in CountsText drops that line.
    /// Denominations with a zero count are left out. For example, 3 of one note and 0 of another
    /// gives "Opening count: 3 × " followed by that note's label.
    /// </summary>
    private static string? Describe(string title, IReadOnlyList<ZReportDenomination>? counts)
    {
        if (counts is null || counts.Count <= 0)
        {
            return null;
        }

        var rows = counts
            .Where(c => c.Count > 0)
            .Select(c =>
            {
                var denomination = new Denomination(c.Kind, c.ValueMinor);
                return $"{c.Count} × {denomination.Label}";
            });
        return $"{title}: {string.Join(", ", rows)}";
    }

    public string CashSalesText => Report.Cash.CashSales.ToString();

    public string CashRefundsText => Report.Cash.CashRefunds.ToString();

    public string PayInsText => Report.Cash.PayInsTotal.ToString();

    public string PayOutsText => Report.Cash.PayOutsTotal.ToString();

    public string DropsText => Report.Cash.DropsTotal.ToString();

    public string ExpectedClosingText => Report.Cash.ExpectedClosing.ToString();

    public string CountedClosingText => Report.Cash.CountedClosing?.ToString() ?? "—";

    /// <summary>The cash variance at close; a dash when there is none.</summary>
    public string VarianceText => Report.Cash.Variance?.ToString() ?? "—";

    public string SalesCountText => Report.Sales.Count.ToString();

    public string SalesSubtotalText => Report.Sales.Subtotal.ToString();

    public string SalesTaxText => Report.Sales.TaxTotal.ToString();

    public string SalesTipText => Report.Sales.TipTotal.ToString();

    public string SalesGrandTotalText => Report.Sales.GrandTotal.ToString();

    public string RefundsCountText => Report.Refunds.Count.ToString();

    public string RefundsGrandTotalText => Report.Refunds.GrandTotal.ToString();

    public string NoSaleCountText => Report.NoSaleCount.ToString();

    /// <summary>
    /// Builds a new list on every read, one row per tender in the report's order.
    /// </summary>
    public IReadOnlyList<TenderRow> TenderRows =>
        Report.Tenders
            .Select(t => new TenderRow(
                Tender: t.Tender.ToString(),
                Sales: t.SalesTotal.ToString(),
                Refunds: t.RefundsTotal.ToString(),
                Net: t.Net.ToString()))
            .ToList();

    /// <summary>
    /// Leaves the report by navigating to LoginViewModel.
    /// </summary>
    [RelayCommand]
    private void Done() => _navigation.NavigateTo<LoginViewModel>();

    /// <summary>One row of the by-tender summary — money pre-formatted.</summary>
    public sealed record TenderRow(string Tender, string Sales, string Refunds, string Net);
}
