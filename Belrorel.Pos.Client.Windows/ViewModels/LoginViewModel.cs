/*
 * Runs the till's PIN keypad and decides where a verified PIN leads. Digits collect in Pin through
 * the keypad commands, up to ten of them. Each change refreshes the masked display and clears any
 * error. SignInAsync verifies the PIN, signs the employee into the shared session and goes to the
 * sale screen if the terminal has an active shift, otherwise to opening one. TimeClockAsync
 * verifies without signing in and keeps the employee in _punching; PunchAsync or CancelPunch must
 * then follow to finish or drop that state. IsBusy guards every async command, so presses made
 * while one is awaiting are ignored.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Shifts;
using Belrorel.Pos.Client.Windows.Staff;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// Numeric PIN entry (touch-friendly keypad).
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// KeyPress ignores digits once Pin holds this many, so an eleventh press leaves a ten-digit
    /// PIN unchanged.
    /// </summary>
    private const int MaxPinLength = 10;
    private readonly PinAuthenticator _authenticator;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;
    private readonly ShiftService _shiftService;
    private readonly TerminalActivationService _activation;
    private readonly ManagerOverrideService _managerOverride;
    /// <summary>
    /// Optional, so every use goes through ?. and a missing log means failed and successful PINs go
    /// unrecorded.
    /// </summary>
    private readonly TillAuditLog? _audit;
    /// <summary>
    /// Every time-clock command returns early while this is null.
    /// </summary>
    private readonly TimeClock? _timeClock;

    /// <summary>The punch options shown once a valid PIN is entered from the clock screen.</summary>
    public ObservableCollection<PunchOption> PunchOptions { get; } = new();

    /// <summary>The employee awaiting a punch after a valid PIN was entered from the clock screen.</summary>
    private Employee? _punching;

    /// <summary>Consecutive wrong PINs since the last good sign-in; recorded in the audit trail.</summary>
    private int _failedAttempts;

    /// <summary>
    /// audit and timeClock default to null, so callers may leave them out.
    /// </summary>
    public LoginViewModel(PinAuthenticator authenticator, SessionState session, NavigationService navigation, ShiftService shiftService, TerminalActivationService activation, ManagerOverrideService managerOverride, TillAuditLog? audit = null, TimeClock? timeClock = null)
    {
        _audit = audit;
        // The clock is optional: without it the time-clock section never renders, so the PIN screen
        // is unchanged for tests and frames that don't construct one.
        _timeClock = timeClock;
        // Read once here and never refreshed, since LockNotice is get-only.
        LockNotice = session.LockNotice;
        _authenticator = authenticator;
        _session = session;
        _navigation = navigation;
        _shiftService = shiftService;
        _activation = activation;
        _managerOverride = managerOverride;
    }

    // Which till this is, so a cashier knows before they sign in. Empty until the frame
    // shows the PIN screen and the session has an identity to name.
    public string TerminalLabel => string.Join(" · ",
        new[] { _session.CurrentTerminal?.Name, _session.CurrentLocation?.Name, _session.CurrentMerchant?.Name }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Every assignment runs OnPinChanged below.
    /// </summary>
    [ObservableProperty] private string _pin = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// PinDisplay is computed, so it is raised here as well as on Pin changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PinDisplay))]
    private bool _isBusy;

    /// <summary>
    /// True from a successful TimeClockAsync until PunchAsync succeeds or CancelPunch runs.
    /// </summary>
    [ObservableProperty] private bool _isPunching;
    [ObservableProperty] private string? _clockStatusText;
    [ObservableProperty] private string? _clockMessage;

    /// <summary>
    /// Deactivates this terminal once an Owner or Manager approves, for a device being retired or
    /// reassigned.
    /// </summary>
    [RelayCommand]
    private async Task DeactivateTerminalAsync()
    {
        // Also skips the approval prompt when another command is running.
        if (IsBusy) return;

        // Un-pairing a device should need the same accountable approval as any other privileged action.
        if (_managerOverride.RequestApproval(
                "Deactivate this terminal? It stops syncing and taking sales until an Owner or Manager activates it again with their Belrorel account. Enter an Owner or Manager PIN to confirm.") is null) return;

        // Busy is set only after approval returns non-null, so a declined prompt changes nothing
        // on screen.
        IsBusy = true;
        try
        {
            var outcome = await _activation.DeactivateAsync(CancellationToken.None);
            // Only a Failure outcome is shown; any other result leaves ErrorMessage as it was.
            if (outcome is DeactivationResult.Failure failure)
                ErrorMessage = failure.Message;
        }
        finally { IsBusy = false; }
    }

    // -- Time clock ---------------------------------------------------------------------------

    /// <summary>
    /// The masked PIN: one dot per digit so the cashier can see how far they've typed without the
    /// digits being readable. Recomputed when <see cref="Pin"/> changes and while busy, which is
    /// when the screen swaps between typing and verifying them.
    /// </summary>
    public string PinDisplay => new('●', Pin.Length);

    /// <summary>
    /// The known reason this till locked (set when the cashier was timed out or the screen locked),
    /// so the cashier returning to a paused till isn't met with a bare PIN pad. Null when there's
    /// nothing to say.
    /// </summary>
    public string? LockNotice { get; }

    /// <summary>Whether to show the transient lock notice.</summary>
    public bool HasLockNotice => LockNotice is not null;

    /// <summary>Whether the time clock is available at all, so the section can hide without one.</summary>
    public bool HasTimeClock => _timeClock is not null;

    /// <summary>
    /// Verifies the PIN and, if it's a real employee, opens the punch options for them — without
    /// signing anyone in. The PIN is read here rather than an argument so the button binds like any
    /// other and a typed-then-punched PIN can't go stale.
    /// </summary>
    [RelayCommand]
    private async Task TimeClockAsync()
    {
        // Busy and no-clock cases return silently; only an empty PIN gets a prompt.
        if (IsBusy || _timeClock is null || string.IsNullOrEmpty(Pin))
        {
            if (string.IsNullOrEmpty(Pin)) ErrorMessage = "Enter your PIN, then press Time clock.";
            return;
        }

        IsBusy = true;
        try
        {
            var employee = await _authenticator.AuthenticateAsync(Pin);
            // Cleared before any error is set, because clearing Pin also clears ErrorMessage
            // through OnPinChanged.
            Pin = string.Empty;

            if (employee is null)
            {
                RecordFailedPin();
                ErrorMessage = "Invalid PIN.";
                return;
            }
            // A good PIN here resets the wrong-PIN count just as a sign-in does.
            _failedAttempts = 0;

            // PunchAsync reads the employee from here, since the PIN field is already empty.
            _punching = employee;
            var status = await _timeClock.StatusAsync(employee.Id);
            ClockStatusText = status.Describe(employee.DisplayName);

            PunchOptions.Clear();
            // The choices follow the state just read, so they match where the employee stands now.
            foreach (var punch in TimeClock.OptionsFor(status.State))
                PunchOptions.Add(new PunchOption(punch, TimeClock.Label(punch)));

            // Drops the confirmation of any earlier punch before new options show.
            ClockMessage = null;
            IsPunching = true;
        }
        catch (Exception ex)
        {
            // Any failure from verification, status or option building ends up in this one
            // message.
            ErrorMessage = "The time clock isn't available: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Writes the chosen punch against the verified employee and drops back to the PIN pad. The
    /// employee is carried over from <see cref="TimeClockAsync"/> rather than re-read from the field,
    /// because the PIN was cleared there once it was verified.
    /// </summary>
    [RelayCommand]
    private async Task PunchAsync(PunchOption? option)
    {
        // Does nothing unless TimeClockAsync left a verified employee and a choice was made.
        if (option is null || _punching is not { } employee || _timeClock is null || IsBusy) return;

        IsBusy = true;
        try
        {
            var status = await _timeClock.PunchAsync(employee.Id, option.Type);
            // Since is assumed set on the returned status; a local time of 14:30 with label "Start
            // break" reads "start break at 2:30 PM".
            ClockMessage = $"{employee.DisplayName}: {option.Label.ToLowerInvariant()} at " +
                           $"{status.Since!.Value.ToLocalTime():h:mm tt}.";
            ClockStatusText = status.Describe(employee.DisplayName);

            // Reached only on success; after a failed save the options stay up so the punch can be
            // retried.
            PunchOptions.Clear();
            IsPunching = false;
            _punching = null;
        }
        catch (Exception ex)
        {
            ErrorMessage = "The punch wasn't saved: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Backs out of the punch options without punching — nothing is written.</summary>
    [RelayCommand]
    private void CancelPunch()
    {
        // ClockMessage is left alone, so a previous punch confirmation stays visible.
        IsPunching = false;
        PunchOptions.Clear();
        ClockStatusText = null;
        _punching = null;
    }

    /// <summary>
    /// Notes one wrong PIN in the audit trail — the count of tries since the last good sign-in — so
    /// someone learning the code by trial leaves a record. Never the PIN itself.
    /// </summary>
    private void RecordFailedPin()
    {
        // Counts up across both sign-in and time-clock failures, so three wrong PINs in a row
        // record attempts 1, 2 and 3.
        _failedAttempts++;
        // The second argument is null because a wrong PIN identifies nobody.
        _audit?.Record("staff.pin_failed", null, details: new Dictionary<string, object?> { ["attempt"] = _failedAttempts });
    }

    /// <summary>
    /// Generated hook for the Pin property, so keypress, backspace and clear all wipe any error
    /// shown.
    /// </summary>
    partial void OnPinChanged(string value)
    {
        // PinDisplay has no backing field, so its change must be raised by hand.
        OnPropertyChanged(nameof(PinDisplay));
        ErrorMessage = null;
    }

    [RelayCommand]
    private void KeyPress(string digit)
    {
        // A full PIN absorbs further digits silently.
        if (Pin.Length >= MaxPinLength) return;
        Pin += digit;
    }

    [RelayCommand]
    private void Backspace()
    {
        // The range drops the last character; on an empty PIN nothing happens.
        if (Pin.Length > 0) Pin = Pin[..^1];
    }

    [RelayCommand]
    private void ClearPin()
    {
        Pin = string.Empty;
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        // Unlike the time clock, an empty PIN here gives no message.
        if (IsBusy || string.IsNullOrEmpty(Pin)) return;
        IsBusy = true;

        try
        {
            var employee = await _authenticator.AuthenticateAsync(Pin);
            if (employee is null)
            {
                RecordFailedPin();
                Pin = string.Empty;
                ErrorMessage = "Invalid PIN.";
                return;
            }

            _failedAttempts = 0;
            // The session is signed in before the shift lookup, so any later throw is undone by
            // the catch.
            _session.SignIn(employee);
            _audit?.Record("staff.signed_in", employee.Id);

            // A session without a terminal fails here and takes the catch path, which signs out
            // again.
            var terminal = _session.CurrentTerminal ?? throw new InvalidOperationException("No terminal in session.");
            // An active shift on this terminal sends the cashier straight to sales; none means
            // opening one first.
            var openShift = await _shiftService.GetActiveShiftAsync(terminal.Id);
            if (openShift is not null)
            {
                _session.SetCurrentShift(openShift);
                _navigation.NavigateTo<SaleViewModel>();
            }
            else
            {
                _navigation.NavigateTo<OpenShiftViewModel>();
            }
        }
        catch (Exception ex)
        {
            // Signs out so a failure after SignIn doesn't leave a session without a screen for it.
            _session.SignOut();
            Pin = string.Empty;
            ErrorMessage = "Sign-in failed: " + ex.Message;
        }
        finally { IsBusy = false; }
    }
}
