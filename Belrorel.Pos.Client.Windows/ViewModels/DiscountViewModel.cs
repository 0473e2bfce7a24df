/*
 * Holds the discount form's state: percent or amount mode, the entered value text, a reason and an
 * error message. The title, the base amount and whether Remove is offered are fixed at
 * construction. QuickPercent switches to percent mode and fills in the value. Apply checks the value
 * and sets Result to an Apply choice, RemoveDiscount sets Result to a Remove choice, and both raise
 * CloseRequested with true, while Cancel raises it with false.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// Presentation state for the Adjust panel's discount form. One discount is
/// either a percentage or a fixed amount; the caller supplies what the choice
/// applies to and how the result is titled.
///
/// Holds no WPF types; the code-behind wires CloseRequested to the dialog result.
/// </summary>
public partial class DiscountViewModel : ObservableObject
{
    private readonly Money _appliesTo;

    /// <summary>
    /// IsAmount has no field of its own; this attribute raises its change notice whenever IsPercent
    /// changes, so bindings to both stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAmount))]
    private bool _isPercent = true;

    [ObservableProperty] private string _valueText = string.Empty;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string? _errorMessage;

    public DiscountViewModel(string title, Money appliesTo, bool hasDiscount)
    {
        Title = title;
        _appliesTo = appliesTo;
        HasDiscount = hasDiscount;
        AppliesToText = $"Applies to {appliesTo}";
    }

    /// <summary>The heading of the form, naming what the discount adjusts.</summary>
    public string Title { get; }

    /// <summary>The amount the chosen percentage or amount applies to, for readout.</summary>
    public string AppliesToText { get; }

    /// <summary>When false, the panel shows no Remove action.</summary>
    public bool HasDiscount { get; }

    /// <summary>
    /// A two-way mirror of IsPercent: setting IsAmount to true sets IsPercent to false, which in
    /// turn notifies both properties.
    /// </summary>
    public bool IsAmount
    {
        get => !IsPercent;
        set => IsPercent = !value;
    }

    /// <summary>Fills the value in as a percentage.</summary>
    [RelayCommand]
    private void QuickPercent(string percent)
    {
        IsPercent = true;
        ValueText = percent;
    }

    /// <summary>
    /// Turns the value into a percentage (0.01 to 100, two decimals at most) or an amount (more
    /// than zero and no more than what it applies to), with the reason when one was typed.
    /// </summary>
    [RelayCommand]
    private void Apply()
    {
        var reason = string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim();
        if (IsPercent)
        {
            if (!decimal.TryParse(ValueText.Trim().TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out var percent)
                || percent <= 0 || percent > 100 || decimal.Round(percent, 2) != percent)
            {
                ErrorMessage = "Enter a percentage from 0.01 to 100.";
                return;
            }

            Result = new DiscountChoice.Apply(DiscountType.Percentage, (int)(percent * 100), null, reason);
        }
        else
        {
            if (!EntryViewModel.TryParseMoney(ValueText, out var amount) || amount.MinorUnits <= 0
                || amount.MinorUnits > _appliesTo.MinorUnits)
            {
                ErrorMessage = $"Enter an amount from $0.01 to {_appliesTo}.";
                return;
            }

            Result = new DiscountChoice.Apply(DiscountType.FixedAmount, null, amount, reason);
        }

        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void RemoveDiscount()
    {
        Result = new DiscountChoice.Remove();
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    /// <summary>
    /// Any edit to the value clears the previous error message.
    /// </summary>
    partial void OnValueTextChanged(string value) => ErrorMessage = null;

    public DiscountChoice? Result { get; private set; }
    public event Action<bool>? CloseRequested;
}
