/*
 * Sets a shift's starting float, either from a typed amount or from a count of notes and coins
 * held in DenominationCount. While counting mode is on, the count's TotalChanged event keeps
 * FloatText equal to the counted total. OpenAsync checks the input and builds a Money value in
 * minor units. It then passes that value to ShiftService with the note and, in counting mode, the
 * per-denomination counts, and moves to the sale screen. IsBusy blocks a second open while one is
 * running, and any exception is shown in ErrorMessage.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Shifts;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>Counts the till float and opens a new shift.</summary>
public partial class OpenShiftViewModel : ObservableObject
{
    private readonly ShiftService _shiftService;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TypeTotal))]
    private bool _countByDenomination;

    public bool TypeTotal => !CountByDenomination;

    [ObservableProperty]
    private string _floatText = string.Empty;

    [ObservableProperty]
    private string? _openingNote;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>The denomination count collector, bound by the view.</summary>
    public DenominationCount Count { get; }

    public OpenShiftViewModel(ShiftService shiftService, SessionState session, NavigationService navigation)
    {
        _shiftService = shiftService;
        _session = session;
        _navigation = navigation;
        Count = new DenominationCount(session.CurrentMerchant?.DefaultCurrency.IsoCode ?? "USD");
        Count.TotalChanged += (_, _) =>
        {
            // Minor units are formatted with two decimals, for example a TotalMinor of 12345
            // becomes "123.45".
            if (CountByDenomination)
                FloatText = (Count.TotalMinor / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        };
        // The handler above is already attached when this runs, so turning counting on here also
        // fills FloatText through OnCountByDenominationChanged.
        CountByDenomination = Count.IsAvailable;
    }

    public string EmployeeName => _session.CurrentEmployee?.DisplayName ?? "?";

    public string TerminalName => _session.CurrentTerminal?.Name ?? "?";

    /// <summary>When switching to denomination counting, show the counted total as the float text.</summary>
    partial void OnCountByDenominationChanged(bool value)
    {
        if (value)
            FloatText = (Count.TotalMinor / 100m).ToString("0.00", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void QuickFloat(string amount)
    {
        // Text that does not parse is ignored, and FloatText keeps its value; "20" becomes
        // "20.00".
        if (decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
            FloatText = value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (IsBusy) return;
        ErrorMessage = null;

        if (CountByDenomination && !Count.IsValid)
        {
            ErrorMessage = "Enter each count as a whole number (up to 100,000).";
            return;
        }

        // This check runs in both modes; in counting mode FloatText holds the formatted counted
        // total, so it parses.
        if (!decimal.TryParse(FloatText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal typedFloat) || typedFloat < 0)
        {
            ErrorMessage = "Enter a non-negative starting float.";
            return;
        }

        IsBusy = true;
        try
        {
            var currency = _session.CurrentMerchant!.DefaultCurrency;
            // In denomination mode the counted total is used as the starting float.
            var openingFloat = CountByDenomination
                ? new Money(Count.TotalMinor, currency)
                : new Money((long)Math.Round(typedFloat * 100), currency);
            await _shiftService.OpenShiftAsync(openingFloat, OpeningNote, default, CountByDenomination ? Count.ToDtos() : null);
            _navigation.NavigateTo<SaleViewModel>();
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
}
