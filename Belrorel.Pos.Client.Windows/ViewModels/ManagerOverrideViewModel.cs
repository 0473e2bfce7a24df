/*
 * Backs the manager PIN dialog that approves an action, such as a refund above a cashier's limit.
 * The caller sets the prompt with SetContext, keypad commands build Pin up to ten characters, and
 * ApproveAsync authenticates the PIN and checks the employee's role. On success it records
 * ApprovedByEmployeeId and raises CloseRequested(true); Cancel raises CloseRequested(false). Every
 * change to Pin refreshes the masked display and clears ErrorMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Application.Identity;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

public partial class ManagerOverrideViewModel : ObservableObject
{
    private const int MaxPinLength = 10;
    private readonly PinAuthenticator _authenticator;

    public ManagerOverrideViewModel(PinAuthenticator authenticator)
    {
        _authenticator = authenticator;
    }

    [ObservableProperty]
    private string _pin = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _messageText = string.Empty;

    /// <summary>
    /// One dot per entered character, so "1234" shows four dots; it is raised from OnPinChanged
    /// because it is a computed property, not a generated one.
    /// </summary>
    public string PinDisplay => new string('●', Pin.Length);

    public EmployeeId? ApprovedByEmployeeId { get; private set; }

    public event Action<bool>? CloseRequested;

    public void SetContext(Money refundTotal, long limitMinorUnits)
    {
        // The limit comes in minor units and is shown in the refund total's currency.
        var limit = new Money(limitMinorUnits, refundTotal.Currency);
        MessageText = $"Refund total {refundTotal} exceeds the cashier limit of {limit}.";
    }

    // Generic approval context — any caller can supply their own, already-formatted message text.
    public void SetContext(string reasonText)
    {
        MessageText = reasonText;
    }

    partial void OnPinChanged(string value)
    {
        OnPropertyChanged(nameof(PinDisplay));
        ErrorMessage = null;
    }

    [RelayCommand]
    private void KeyPress(string digit)
    {
        // Presses past ten characters are ignored rather than replacing earlier ones.
        if (Pin.Length >= MaxPinLength)
        {
            return;
        }

        Pin += digit;
    }

    [RelayCommand]
    private void Backspace()
    {
        if (Pin.Length > 0)
        {
            Pin = Pin[..^1];
        }
    }

    [RelayCommand]
    private void ClearPin()
    {
        Pin = string.Empty;
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(false);
    }

    [RelayCommand]
    private async Task ApproveAsync()
    {
        // Rejects a second tap while a check is pending, and rejects an empty PIN.
        if (IsBusy || string.IsNullOrEmpty(Pin))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var employee = await _authenticator.AuthenticateAsync(Pin);
            if (employee is null)
            {
                Pin = string.Empty;
                ErrorMessage = "Invalid PIN.";
                return;
            }

            if (!EmployeePolicies.CanApproveRefundOverride(employee.Role))
            {
                Pin = string.Empty;
                ErrorMessage = "That employee can't authorize refund overrides.";
                return;
            }

            // Set before CloseRequested, so the listener can read the approver when it handles the
            // close.
            ApprovedByEmployeeId = employee.Id;
            CloseRequested?.Invoke(true);
        }
        finally
        {
            // Runs even when AuthenticateAsync throws, so the keypad becomes usable again; the
            // exception still propagates to the caller.
            IsBusy = false;
        }
    }
}
