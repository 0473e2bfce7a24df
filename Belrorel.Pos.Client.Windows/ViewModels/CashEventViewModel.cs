/*
 * Records a cash event against the session's open shift and then, where the printer allows it,
 * opens the cash drawer. SetContext fixes the event type and clears the screen. ConfirmAsync then
 * checks the amount, asks for manager approval where the type needs it, and has ShiftService
 * record the event. Only after that does it write the audit rows and open the drawer. A failed
 * drawer open leaves IsRecorded set, so RetryDrawerAsync can try the drawer again without
 * recording the event a second time. The flag IsBusy keeps confirm and retry from running over
 * each other.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Shifts;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// Record Pay In / Pay Out / Cash Drop / No Sale against the open shift, then
/// drive the cash drawer — which is the whole point of those events.
/// </summary>
public partial class CashEventViewModel : ObservableObject
{
    private readonly ShiftService _shiftService;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;
    private readonly IManagerApproval _overrideService;
    private readonly IPrinterService? _printer;
    private readonly TillAuditLog? _audit;
    private CashEventType _eventType = CashEventType.NoSale;
    /// <summary>
    /// Written only by ConfirmAsync and read by OpenDrawerAsync, so a retry reuses the approval
    /// from the original confirm instead of asking again.
    /// </summary>
    private EmployeeId? _approvedBy;

    [ObservableProperty] private string _title = "Cash Event";
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string? _reason;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _amountVisible = true;

    // Once recorded, stay on this screen rather than bouncing to the sale: the
    // drop is in the till file now, and if the drawer didn't open the clerk
    // needs somewhere to hang a Retry.
    [ObservableProperty] private bool _isRecorded;
    [ObservableProperty] private string? _recordedMessage;

    public CashEventViewModel(
        ShiftService shiftService,
        SessionState session,
        NavigationService navigation,
        IManagerApproval overrideService,
        IPrinterService? printer = null,
        TillAuditLog? audit = null)
    {
        _audit = audit;
        _printer = printer;
        _shiftService = shiftService;
        _session = session;
        _navigation = navigation;
        _overrideService = overrideService;
    }

    /// <summary>
    /// Must run before each use of the screen, because it clears the typed amount, the reason, the
    /// error and the recorded state left from the last event.
    /// </summary>
    public void SetContext(CashEventType eventType)
    {
        _eventType = eventType;
        Title = eventType switch
        {
            CashEventType.PayIn => "Pay In",
            CashEventType.PayOut => "Pay Out",
            CashEventType.Drop => "Cash Drop",
            CashEventType.NoSale => "No Sale",
            _ => "Cash Event"
        };
        // For No Sale the amount box is hidden, and ConfirmAsync ignores AmountText and records a
        // zero amount.
        AmountVisible = eventType != CashEventType.NoSale;
        AmountText = string.Empty;
        Reason = null;
        ErrorMessage = null;
        IsRecorded = false;
        RecordedMessage = null;
    }

    /// <summary>
    /// Whether confirming opens the drawer. No Sale always does — that's the
    /// whole reason it exists. The money events follow the printer's
    /// OpenDrawerOnCash, and only when there is a printer to open it through.
    /// </summary>
    internal bool ShouldOpenDrawer =>
        _printer is not null
        && !_session.IsTrainingMode
        && (_eventType == CashEventType.NoSale || _printer.Settings.OpenDrawerOnCash);

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Re-entry guard as well as the button binding: confirming twice would
        // record the drop twice, and then poke the till's wallet twice too.
        if (IsBusy || IsRecorded)
        {
            return;
        }

        ErrorMessage = null;
        // Captures the shift once, so the whole confirm works on the same shift even if the
        // session changes while it awaits.
        if (_session.CurrentShift is not { } shift)
        {
            ErrorMessage = "No active shift.";
            return;
        }

        IsBusy = true;
        try
        {
            // The amount takes the currency of the shift's opening float. Nothing in this method
            // ever asks the clerk for a currency.
            var currency = shift.OpeningFloat.Currency;
            Money amount;
            if (_eventType == CashEventType.NoSale)
            {
                amount = Money.Zero(currency);
            }
            else if (!decimal.TryParse(AmountText, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
            {
                // With invariant culture the decimal separator is always a dot, whatever the
                // machine's locale. Empty text, text that is not a number, zero and negative
                // values all end here.
                ErrorMessage = "Enter a positive amount.";
                return;
            }
            else
            {
                // The amount is multiplied by 100 and rounded to a whole number, so 12.50 becomes
                // 1250. For 12.345 the result is 1234.5, and Math.Round's default
                // round-half-to-even makes it 1234. A value too large for long throws
                // OverflowException, which the catch below turns into ErrorMessage.
                amount = new Money((long)Math.Round(parsed * 100m), currency);
            }

            EmployeeId? approvedBy = null;

            // A manager already at the till is approval enough. Otherwise
            // opening the drawer on a clerk's say-so lets them pocket whatever
            // was in it — the "take money out, ring a no-sale" trick.
            if (RequiresManagerApproval())
            {
                var reason = _eventType == CashEventType.NoSale
                    ? "Opening the cash drawer with No Sale requires manager approval."
                    : $"{Title} of {amount} requires manager approval.";
                // A null result means no approval was given, and nothing is recorded.
                approvedBy = _overrideService.RequestApproval(reason);
                if (!approvedBy.HasValue)
                {
                    ErrorMessage = "Manager approval required.";
                    return;
                }
            }
            else if (_eventType == CashEventType.NoSale)
            {
                // A manager at the till counts as their own approver on No Sale. A Drop never asks
                // for approval, so its approvedBy stays null.
                approvedBy = _session.CurrentEmployee?.Id;
            }

            // The event is recorded before the drawer is touched. If this call throws, IsRecorded
            // stays false and the clerk can confirm again.
            await _shiftService.RecordCashEventAsync(
                shift, _eventType, amount, Reason,
                _session.CurrentEmployee?.Id, approvedBy);

            IsRecorded = true;
            RecordedMessage = $"{Title} recorded.";

            // Remembered so the drawer's own audit row can say who opened it on
            // whose authority — it's opened after this manager approval exists.
            _approvedBy = approvedBy;

            if (_eventType == CashEventType.NoSale)
            {
                // No Sale gets its own audit row, with the reason attached.
                _audit?.Record("drawer.no_sale", _session.CurrentEmployee?.Id, approvedBy, Reason);
            }

            // The call is short-circuited, so without a printer, in training mode, or with drawer
            // opening turned off, the screen goes straight back to the sale.
            if (ShouldOpenDrawer && !await OpenDrawerAsync())
            {
                // Recorded but the drawer didn't open. Say so plainly and keep
                // the Retry button alive, rather than pushing the clerk back to
                // the sale as though everything worked.
                return;
            }

            _navigation.NavigateTo<SaleViewModel>();
        }
        catch (Exception ex)
        {
            // If the failure comes after the event was recorded, IsRecorded is already true.
            // Confirm then stays blocked, and only Retry or leaving the screen remain.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Relies on _printer being set. ConfirmAsync reaches this method only after ShouldOpenDrawer
    /// has checked it.
    /// </summary>
    private async Task<bool> OpenDrawerAsync()
    {
        var result = await _printer!.OpenDrawerAsync();
        if (result.IsSuccess)
        {
            if (_eventType != CashEventType.NoSale)
            {
                // No Sale already wrote its own drawer.no_sale row with the
                // reason attached; don't write a second one beside it.
                _audit?.Record(
                    "drawer.opened",
                    _session.CurrentEmployee?.Id,
                    _approvedBy,
                    details: new Dictionary<string, object?>
                    {
                        ["cause"] = CauseFor(_eventType)
                    });
            }

            return true;
        }

        // The printer's own error text is put inside the message, and the event stays recorded.
        ErrorMessage = $"The cash drawer didn't open: {result.ErrorMessage} Retry, or Done to carry on.";
        return false;
    }

    [RelayCommand]
    private async Task RetryDrawerAsync()
    {
        if (IsBusy || !IsRecorded)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            if (await OpenDrawerAsync())
            {
                _navigation.NavigateTo<SaleViewModel>();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Leaves without recording anything and without opening the drawer.
        _navigation.NavigateTo<SaleViewModel>();
    }

    /// <summary>
    /// Gives the cause label for the audit row. Types not listed fall through to their lowercased
    /// enum name, so NoSale would become "nosale". OpenDrawerAsync never passes NoSale here.
    /// </summary>
    internal static string CauseFor(CashEventType type) => type switch
    {
        CashEventType.PayIn => "pay_in",
        CashEventType.PayOut => "pay_out",
        CashEventType.Drop => "drop",
        _ => type.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Pay In and Pay Out always need approval and a Drop never does. For No Sale, approval is
    /// needed unless a signed-in employee's role lets them open the drawer alone.
    /// </summary>
    private bool RequiresManagerApproval() =>
        _eventType switch
        {
            CashEventType.PayIn or CashEventType.PayOut => true,
            // Opening the drawer with no sale is how a till gets emptied, so it
            // needs a manager in the loop. A manager (or owner) already at the
            // till is enough; the drawer-counting clerk isn't.
            CashEventType.NoSale => _session.CurrentEmployee is not { } clerk
                || !CanOpenDrawerAlone(clerk.Role),
            _ => false
        };

    /// <summary>
    /// Only owners and managers may open the drawer on a No Sale without a second person, as
    /// <see cref="Application.Identity.EmployeePolicies.CanNoSaleWithoutApproval"/> decides.
    /// </summary>
    internal static bool CanOpenDrawerAlone(EmployeeRole role) =>
        Application.Identity.EmployeePolicies.CanNoSaleWithoutApproval(role);
}
