/*
 * Shows a modal entry box for one request and hands back what was entered, or null when it was not
 * confirmed. A view model is built from the request and given to the window, and its Result is
 * read only after the dialog closes.
 */
using Belrorel.Pos.Client.Windows.Views;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>What an entry box needs: which fields to ask for, suggested values, labels, and an extra check on the answer. <see cref="EntryViewModel.TryConfirm"/> does the
/// checking.</summary>
public sealed record EntryRequest(
    string Title, string? Hint = null,
    bool AskAmount = true, string AmountLabel = "Price", Money? Suggested = null,
    bool AskReason = false, bool ReasonRequired = false,
    bool AskCode = false, string CodeLabel = "Card number", bool CodeRequired = true,
    string ConfirmText = "OK", Func<EntryResult, string?>? Validate = null,
    string? SuggestedCode = null, int CodeMaxLength = 40);

/// <summary>What went into the entry box. Amount is null when no amount was asked for; blank text comes back as null.</summary>
public sealed record EntryResult(Money? Amount, string? Reason, string? Code);

/// <summary>Shows the small box that asks for one entry and returns it, or null when the box is cancelled.</summary>
public sealed class EntryPrompt : IEntryPrompt
{
    public EntryResult? Ask(EntryRequest request)
    {
        var vm = new EntryViewModel(request);
        var window = new EntryWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
        // ShowDialog returns a nullable bool, so any outcome but true, including a window closed
        // another way, yields null even if Result was set.
        return window.ShowDialog() == true ? vm.Result : null;
    }
}
