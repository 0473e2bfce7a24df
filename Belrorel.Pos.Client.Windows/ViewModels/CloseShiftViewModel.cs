/*
 * Backs the close-shift screen. InitializeAsync loads an X report for the session's open shift,
 * which sets the expected cash and enables closing. Every change to the counted text, whether
 * typed or copied from the denomination count, reruns the over/short calculation against that
 * report. CloseAsync sends the counted Money to ShiftService and opens the returned Z report.
 * PrintXReportAsync builds a fresh report for the printer. IsBusy is shared by both commands, so
 * neither can start while the other runs.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Shifts;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// The close-shift screen: the drawer's expected cash (from the shift's cash movements),
/// the cashier's counted amount, and the resulting over/short variance. Clicking Close shift
/// runs <see cref="ShiftService.CloseShiftAsync"/> and shows the Z-report,
/// or Cancel returns to the sale screen with the shift still open.
///
/// The counted amount is entered as dollars and converted to the base currency's minor units;
/// the variance is computed in the shift's own currency.
/// </summary>
public partial class CloseShiftViewModel : ObservableObject
{
    private readonly ShiftService _shiftService;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;
    private readonly Func<ZReport, ZReportViewModel> _zReportFactory;
    private readonly IPrinterService? _printer;
    /// <summary>
    /// Both fields are set only by InitializeAsync. While _xReport is null, Recalculate does
    /// nothing and CloseAsync returns early.
    /// </summary>
    private Shift? _shift;
    private ZReport? _xReport;

    [ObservableProperty]
    public partial string ExpectedText { get; set; } = "$0.00";     // the drawer should hold this

    [ObservableProperty]
    public partial string CountedText { get; set; } = string.Empty; // what the cashier counted

    [ObservableProperty]
    public partial string VarianceText { get; set; } = "$0.00";     // counted − expected

    [ObservableProperty]
    public partial string VarianceLabel { get; set; } = string.Empty; // "Over" · "Short" · "Even"

    [ObservableProperty]
    public partial string? ClosingNote { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>The one-line outcome shown under the buttons — a note about the printed X report.</summary>
    [ObservableProperty]
    public partial string? PrintMessage { get; set; }

    /// <summary>True when <see cref="Count"/> is on screen — the cashier counts by denomination.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TypeTotal))]
    public partial bool CountByDenomination { get; set; } = false;

    /// <summary>True when the cashier types the total instead of counting by denomination.</summary>
    public bool TypeTotal => !CountByDenomination;

    /// <summary>The denomination count — live only while <see cref="CountByDenomination"/> is on.</summary>
    public DenominationCount Count { get; }

    public CloseShiftViewModel(
        ShiftService shiftService,
        SessionState session,
        NavigationService navigation,
        Func<ZReport, ZReportViewModel> zReportFactory,
        IPrinterService? printer = null)
    {
        _shiftService = shiftService;
        _session = session;
        _navigation = navigation;
        _zReportFactory = zReportFactory;

        _printer = printer;

        // The currency code falls back to "USD" when the session has no merchant.
        Count = new DenominationCount(session.CurrentMerchant?.DefaultCurrency.IsoCode ?? "USD");
        Count.TotalChanged += (_, _) =>
        {
            if (CountByDenomination)
            {
                // Only in denomination mode is the minor-unit total copied into the text as
                // dollars, so 12345 becomes "123.45". That assignment raises OnCountedTextChanged,
                // which recomputes the variance.
                CountedText = ((decimal)Count.TotalMinor / 100).ToString("0.00", CultureInfo.InvariantCulture);
            }
        };

        // Setting true here changes the property from its false default, so
        // OnCountByDenominationChanged fills CountedText at once.
        CountByDenomination = Count.IsAvailable;
    }

    partial void OnCountedTextChanged(string value)
    {
        // Any edit clears an old validation or load error before the variance is recomputed.
        ErrorMessage = null;
        Recalculate();
    }

    partial void OnCountByDenominationChanged(bool value)
    {
        if (value)
        {
            // Switching into denomination mode overwrites whatever was typed. Switching back keeps
            // the last copied total as editable text.
            CountedText = ((decimal)Count.TotalMinor / 100).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Loads the shift's expected cash (X-report over the open shift) for display.</summary>
    public async Task InitializeAsync()
    {
        ErrorMessage = null;
        // The shift is captured once here, and CloseAsync and PrintXReportAsync use this captured
        // value.
        _shift = _session.CurrentShift;
        if (_shift is null)
        {
            ErrorMessage = "No active shift to close.";
            return;
        }

        try
        {
            var report = await _shiftService.BuildXReportAsync(_shift);
            _xReport = report;
            ExpectedText = report.Cash.ExpectedClosing.ToString();

            // If the cashier already typed a count, recompute now that the expected amount is known.
            Recalculate();
        }
        catch (Exception ex)
        {
            _xReport = null; // disable Close — shift totals didn't load
            ErrorMessage = $"Could not load shift totals: {ex.Message}";
        }
    }

    // Over when counted exceeds expected (positive variance), short when below, even at zero.
    private void Recalculate()
    {
        // Until the report loads, the variance keeps its initial "$0.00".
        if (_xReport is null) return;
        var currency = _xReport.Cash.ExpectedClosing.Currency;

        // Empty or unparseable text shows a dash rather than a number. A negative amount still
        // parses and shows a variance here; only CloseAsync rejects it.
        if (!TryParseDollars(CountedText, out var dollars))
        {
            VarianceText = "—";
            VarianceLabel = string.Empty;
            return;
        }

        // Dollars → minor units, using banker's rounding.
        var counted = new Money((long)Math.Round(dollars * 100m), currency);
        // Both amounts use the expected closing's currency, so the subtraction never mixes
        // currencies. For example, counted 10000 minus expected 10250 gives −250, which is
        // labelled "Short".
        var variance = counted - _xReport.Cash.ExpectedClosing;
        VarianceText = variance.ToString();
        VarianceLabel = variance.MinorUnits > 0 ? "Over" : variance.MinorUnits < 0 ? "Short" : "Even";
    }

    [RelayCommand]
    private async Task CloseAsync()
    {
        // The busy check stops a second click from closing the shift twice.
        if (IsBusy || _shift is null || _xReport is null) return;
        ErrorMessage = null;

        if (CountByDenomination && !Count.IsValid)
        {
            ErrorMessage = "Enter each count as a whole number (up to 100,000).";
            return;
        }

        // The text is checked even in denomination mode, because it mirrors the count and a
        // negative value must be refused.
        if (!TryParseDollars(CountedText, out var dollars) || dollars < 0m)
        {
            ErrorMessage = "Enter a non-negative counted amount.";
            return;
        }

        IsBusy = true;
        try
        {
            var currency = _xReport.Cash.ExpectedClosing.Currency;
            // In denomination mode the exact TotalMinor is used rather than the text, so no dollar
            // rounding applies.
            var counted = CountByDenomination
                ? new Money(Count.TotalMinor, currency)
                : new Money((long)Math.Round(dollars * 100m), currency);

            var report = await _shiftService.CloseShiftAsync(
                _shift, counted, ClosingNote, default,
                CountByDenomination ? Count.ToDtos() : null);
            // Navigation happens only after the close succeeds. On failure, the screen stays with
            // the message so the cashier can retry.
            _navigation.NavigateToInstance(_zReportFactory(report));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Prints the shift's X report now, while the shift is still open — a mid-shift reading
    /// handed to the printer. Re-reads the shift first rather than reusing the report loaded
    /// for the screen, because "X" means right now.
    /// </summary>
    [RelayCommand]
    private async Task PrintXReportAsync()
    {
        // With no printer service injected, the command does nothing. Sharing IsBusy with Close
        // keeps the two from overlapping.
        if (IsBusy || _shift is null || _printer is null) return;
        IsBusy = true;
        PrintMessage = null;
        try
        {
            var xReport = await _shiftService.BuildXReportAsync(_shift);
            var result = await _printer.PrintShiftReportAsync(
                xReport,
                Printing.EscPos.ShiftReportKind.X,
                Printing.PrintHeaders.From(_session),
                CancellationToken.None);
            // A success result without configured printer settings means the report went to a
            // file. A failed result adds a retry hint, but the exception path below does not.
            PrintMessage = result.IsSuccess
                ? _printer.Settings.IsConfigured ? "X report printed." : "No printer set up: X report saved to a file."
                : "The X report didn't print: " + result.ErrorMessage + " Press Print X report to try again.";
        }
        catch (Exception ex)
        {
            PrintMessage = "The X report didn't print: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // A text box's input has no culture, so parse with the invariant culture ("." as the decimal separator).
    private static bool TryParseDollars(string? text, out decimal dollars) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out dollars);

    /// <summary>
    /// The session's shift and the entered counts are left untouched.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _navigation.NavigateTo<SaleViewModel>();
}
