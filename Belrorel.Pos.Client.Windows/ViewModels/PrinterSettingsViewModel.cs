/*
 * Loads the stored printer settings into editable text and radio fields, turns them back into a
 * validated PrinterSettings, and uses that value to save, print a test page, pulse the drawer or
 * check paper status. Edit rights are fixed once from the current employee when the page is built,
 * and the fields are filled from the store at the same time. Every action first clears the earlier
 * Message and ErrorMessage, then reports through Message, ErrorMessage and StatusText. While an
 * async action runs, IsBusy makes the others return early and turns off CanUseButtons.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Printing;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>The printer / receipt settings page.</summary>
/// <remarks>
/// Everyone can look; only an owner or manager can change anything. An unset address is not an error: receipts and the
/// test page are saved to files instead.
/// </remarks>
public partial class PrinterSettingsViewModel : ObservableObject
{
    private readonly PrinterSettingsStore _store;
    private readonly IPrinterService _printer;
    private readonly SessionState _session;
    private readonly PrinterStatusMonitor? _monitor;

    public PrinterSettingsViewModel(PrinterSettingsStore store, IPrinterService printer, SessionState session, PrinterStatusMonitor? monitor = null)
    {
        _store = store;
        _printer = printer;
        _session = session;
        _monitor = monitor;
        // Computed once, because CanEdit has only a getter, so a change of employee while the page
        // is open does not change it.
        CanEdit = PrinterSettings.CanEdit(session.CurrentEmployee);
        Load(store.Current);
        // The status line starts from the monitor's last result, or empty when no monitor was
        // given.
        StatusText = monitor?.Current.Message ?? string.Empty;
    }

    /// <summary>Set by the host to leave the page.</summary>
    public Action? Close { get; set; }

    public bool CanEdit { get; }
    /// <summary>
    /// Raised again whenever IsBusy changes, through the NotifyPropertyChangedFor on _isBusy.
    /// </summary>
    public bool CanUseButtons => CanEdit && !IsBusy;

    /// <summary>True for anyone who may only look at the settings.</summary>
    public bool IsReadOnly => !CanEdit;

    public string? ReadOnlyNote => CanEdit ? null : "Only an Owner or Manager can change the printer settings.";

    [ObservableProperty] private string _hostText = string.Empty;
    /// <summary>
    /// Formatted with the invariant culture so BuildSettings can parse the default back.
    /// </summary>
    [ObservableProperty] private string _portText = 9100.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Changing Is80mm also raises Is58mm, so both radio buttons refresh from one stored flag.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Is58mm))] private bool _is80mm = true;
    [ObservableProperty] private bool _autoPrint = true;
    [ObservableProperty] private bool _openDrawerOnCash = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPin5))] private bool _isPin2 = true;

    // Mutually exclusive radio pairs: one bound boolean on its own is not enough.
    public bool Is58mm { get => !Is80mm; set => Is80mm = !value; }
    public bool IsPin5 { get => !IsPin2; set => IsPin2 = !value; }

    [ObservableProperty] private string? _message;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseButtons))] private bool _isBusy;
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>Fill the fields from a settings value when the page opens.</summary>
    private void Load(PrinterSettings s)
    {
        HostText = s.Host ?? string.Empty;
        PortText = s.Port.ToString(CultureInfo.InvariantCulture);
        // Any paper value other than Mm58 shows as 80 mm.
        Is80mm = s.Paper != PaperWidth.Mm58;
        AutoPrint = s.AutoPrint;
        OpenDrawerOnCash = s.OpenDrawerOnCash;
        // Any pin other than 5 shows as pin 2, so saving the page unchanged writes 2.
        IsPin2 = s.DrawerPin != 5;
    }

    /// <summary>The setting the fields describe, or null with <see cref="ErrorMessage"/> set if the port is not a number or the pair fails validation.</summary>
    internal PrinterSettings? BuildSettings()
    {
        // Trim removes surrounding spaces, and NumberStyles.None then accepts digits only, so "-1"
        // and "9,100" fail here. Checks on the number's range are left to Validate.
        if (!int.TryParse(PortText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port))
        {
            ErrorMessage = "The port must be a number (receipt printers use 9100).";
            return null;
        }

        // A blank host becomes null, which leaves the settings unconfigured so output goes to
        // files.
        PrinterSettings s = new()
        {
            Host = string.IsNullOrWhiteSpace(HostText) ? null : HostText.Trim(),
            Port = port,
            Paper = Is80mm ? PaperWidth.Mm80 : PaperWidth.Mm58,
            AutoPrint = AutoPrint,
            OpenDrawerOnCash = OpenDrawerOnCash,
            DrawerPin = IsPin2 ? 2 : 5,
        };

        // Validate returns null when the settings pass, or a message to show when they fail.
        string? invalid = s.Validate();
        if (invalid is not null)
        {
            ErrorMessage = invalid;
            return null;
        }

        return s;
    }

    /// <summary>Save, subject to <see cref="PrinterSettings.CanEdit"/>.</summary>
    [RelayCommand]
    private void Save()
    {
        Message = null;
        ErrorMessage = null;

        // The command itself refuses viewers as well, and reuses the read-only note as its error.
        if (!CanEdit)
        {
            ErrorMessage = ReadOnlyNote;
            return;
        }

        PrinterSettings? s = BuildSettings();
        if (s is null) return;

        try
        {
            // The store is given the employee along with the settings. Only the three exception
            // types listed below are caught and shown; any other exception is not caught here.
            _store.Save(s, _session.CurrentEmployee);
            Message = s.IsConfigured ? $"Saved. Receipts go to the printer at {s.Address}." : "Saved. No printer set up: receipts are saved to files.";
        }
        catch (Exception e) when (e is UnauthorizedAccessException or ArgumentException or System.IO.IOException)
        {
            ErrorMessage = e.Message;
        }
    }

    /// <summary>Print a test page with the form's current values, so the paper width and address can be checked before saving them.</summary>
    [RelayCommand]
    private Task TestPrintAsync() => RunAsync(async s =>
    {
        PrintResult result = await _printer.PrintTestPageAsync(PrintHeaders.From(_session), s);
        Report(result, s.IsConfigured ? $"Test page sent to {s.Address}." : "No printer address: the test page was saved to a file.");
    });

    /// <summary>Fire the drawer pulse on the chosen pin, to find out whether the drawer is on 2 or 5.</summary>
    [RelayCommand]
    private Task OpenDrawerAsync() => RunAsync(async s =>
    {
        PrintResult result = await _printer.OpenDrawerAsync(s);
        Report(result, $"Drawer pulse sent (pin {s.DrawerPin}).");
    });

    /// <summary>Ask the printer whether it has paper, against the form's current values.</summary>
    [RelayCommand]
    private async Task CheckStatusAsync()
    {
        if (IsBusy) return;
        ErrorMessage = null;
        Message = null;

        // Viewers can still check status, but against the saved settings rather than the form;
        // editors check the values as typed.
        PrinterSettings? s = CanEdit ? BuildSettings() : _store.Current;
        if (s is null) return;

        IsBusy = true;
        try
        {
            PrinterStatus status = await _printer.CheckStatusAsync(s);
            StatusText = status.Message;
        }
        finally
        {
            // Runs even if the check throws, so the buttons never stay disabled.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Back() => Close?.Invoke();

    /// <summary>The shared shape for the test buttons that need a valid form first: validate, run, report, and ask the monitor to check again.</summary>
    private async Task RunAsync(Func<PrinterSettings, Task> work)
    {
        if (IsBusy) return;
        Message = null;
        ErrorMessage = null;

        if (!CanEdit)
        {
            ErrorMessage = ReadOnlyNote;
            return;
        }

        PrinterSettings? s = BuildSettings();
        if (s is null) return;

        // Set only after validation, so a form that fails leaves the buttons enabled.
        IsBusy = true;
        try
        {
            await work(s);
        }
        catch (Exception e)
        {
            // Any failure from the work, whatever its type, is shown as the error text.
            ErrorMessage = e.Message;
        }
        finally
        {
            IsBusy = false;
            // Recheck so the status reflects what just happened.
            _monitor?.RequestCheck();
        }
    }

    private void Report(PrintResult result, string success)
    {
        if (result.IsSuccess)
        {
            Message = success;
            // StatusText changes only when the result carries a status; otherwise the previous
            // status stays on screen.
            if (result.Status is { } status) StatusText = status.Message;
        }
        else
        {
            ErrorMessage = result.ErrorMessage;
            if (result.Status is { } status) StatusText = status.Message;
        }
    }
}
