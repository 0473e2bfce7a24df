/*
 * Holds the state of the entry box and turns typed text into a checked EntryResult. The
 * constructor copies the request's suggested values into the editable fields. Confirm runs the
 * checks in a fixed order, and the first failure shows its message and stops. Only a full pass
 * stores Result and raises CloseRequested with true, while Cancel raises it with false.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>Backs the box that asks for one entry: an amount, a reason and/or a code, as the request says.</summary>
public partial class EntryViewModel : ObservableObject
{
    private readonly EntryRequest _request;

    public EntryViewModel(EntryRequest request)
    {
        _request = request;
        if (request.SuggestedCode is { } code)
        {
            Code = code;
        }
        if (request.Suggested is { } suggested)
        {
            // Minor units are shown as dollars with two decimals, so 450 becomes "4.50", which
            // TryParseMoney reads back as 450.
            AmountText = (suggested.MinorUnits / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    public string Title => _request.Title;
    public string? Hint => _request.Hint;
    public bool AskAmount => _request.AskAmount;
    public string AmountLabel => _request.AmountLabel;
    public bool AskReason => _request.AskReason;
    /// <summary>Marks the reason as optional when it is not required.</summary>
    public string ReasonLabel => _request.ReasonRequired ? "Reason" : "Reason (optional)";
    public bool AskCode => _request.AskCode;
    public string CodeLabel => _request.CodeLabel;
    public int CodeMaxLength => _request.CodeMaxLength;
    public string ConfirmText => _request.ConfirmText;

    /// <summary>The accepted entry, set once the box is confirmed.</summary>
    public EntryResult? Result { get; private set; }

    /// <summary>Asks the window to close: true when the entry was accepted, false when cancelled.</summary>
    public event Action<bool>? CloseRequested;

    [ObservableProperty] private string _amountText = string.Empty;
    /// <summary>
    /// Edits to the reason have no change handler, so they leave a shown error in place, while
    /// amount and code edits clear it.
    /// </summary>
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Clears the error once the amount is edited.</summary>
    partial void OnAmountTextChanged(string value) => ErrorMessage = null;

    /// <summary>Clears the error once the code changes.</summary>
    partial void OnCodeChanged(string value) => ErrorMessage = null;

    /// <summary>
    /// The toolkit generates ConfirmCommand from this method for the view to bind to, and the bool
    /// from TryConfirm is dropped here.
    /// </summary>
    [RelayCommand]
    private void Confirm() => TryConfirm();

    /// <summary>Reads and checks the present entry, sets <see cref="Result"/> and asks to close when it is valid. True when it is valid.</summary>
    public bool TryConfirm()
    {
        Money? amount = null;
        if (AskAmount)
        {
            if (!TryParseMoney(AmountText, out var value))
            {
                ErrorMessage = "Enter an amount, e.g. 4.50.";
                return false;
            }
            amount = value;
        }
        // Whitespace-only text counts as blank and becomes null, so a box holding only spaces
        // fails a required reason just as an empty one does.
        var reason = string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim();
        if (AskReason && _request.ReasonRequired && reason is null)
        {
            ErrorMessage = "Enter a reason.";
            return false;
        }
        var code = string.IsNullOrWhiteSpace(Code) ? null : Code.Trim();
        if (AskCode && _request.CodeRequired && code is null)
        {
            ErrorMessage = "Enter the " + CodeLabel.ToLowerInvariant() + ".";
            return false;
        }

        // The caller's own rule runs last, on the whole entry.
        var result = new EntryResult(amount, reason, code);
        // Any non-null string from the caller's rule, even an empty one, rejects the entry and
        // becomes the shown message, while null accepts it.
        if (_request.Validate?.Invoke(result) is { } rejection)
        {
            ErrorMessage = rejection;
            return false;
        }
        Result = result;
        CloseRequested?.Invoke(true);
        return true;
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    /// <summary>Reads typed text as a non-negative dollar amount with at most two decimals, an optional leading '$' allowed. False if it is not one.</summary>
    public static bool TryParseMoney(string? text, out Money amount)
    {
        amount = Money.Zero(Currency.Usd);
        // Rejects blank text, text that is not a number in invariant culture, negatives, and more
        // than two decimals. For example, "$4.50" passes as 4.50, while "4.505" and "-1" fail.
        if (string.IsNullOrWhiteSpace(text)
            || !decimal.TryParse(text.Trim().TrimStart('$'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || value < 0 || decimal.Round(value, 2) != value)
        {
            return false;
        }
        // Because the rounding check passed, multiplying by 100 is exact, so 4.50 gives 450 minor
        // units with nothing lost to the cast.
        amount = new Money((long)(value * 100), Currency.Usd);
        return true;
    }
}
