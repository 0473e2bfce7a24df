/*
 * Builds a refund against an earlier sale, one row per original line. Each row keeps its own
 * quantity in range and raises QuantityChanged. The view model then refills the shared
 * RefundBuilder from all rows, shows the builder's subtotal, tax and total, and decides whether
 * Continue is allowed. Continue hands this instance to the completion factory, so the next screen
 * reads the same builder through Builder.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Application.Refunds;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// The building screen of a refund: pick how many of each original line to give back and whether
/// it goes back on the shelf. Tax is never eyeballed here — the screen asks the
/// <see cref="RefundBuilder"/>, which is the same thing the backend does with these lines.
/// </summary>
public partial class RefundBuildingViewModel : ObservableObject
{
    /// <summary>
    /// Used by Continue and Cancel to move between screens.
    /// </summary>
    private readonly NavigationService _navigation;
    /// <summary>
    /// Called with this view model so the completion screen can reach the builder and the chosen
    /// reason.
    /// </summary>
    private readonly Func<RefundBuildingViewModel, RefundCompletionViewModel> _completionFactory;
    private readonly RefundBuilder _builder;

    public RefundBuildingViewModel(
        Transaction originalTransaction,
        IReadOnlyDictionary<TransactionLineItemId, int> alreadyRefunded,
        NavigationService navigation,
        Func<RefundBuildingViewModel, RefundCompletionViewModel> completionFactory)
    {
        OriginalTransaction = originalTransaction;
        _navigation = navigation;
        _completionFactory = completionFactory;
        // The builder is given the earlier refunded quantities as well as the sale. The rows are
        // clamped separately, from the quantity computed below.
        _builder = new RefundBuilder(originalTransaction, alreadyRefunded);

        ReceiptHeader = $"Refund — Receipt #{ReceiptNumbers.Format(originalTransaction.ReceiptNumber)}";

        foreach (var line in originalTransaction.LineItems)
        {
            // Gift card lines count as fully given back already, so nothing of them can be
            // refunded from this screen. Real goods keep the remaining-clamp.
            var gone = line.ProductId == GiftCardLines.ProductId
                ? line.Quantity
                : alreadyRefunded.TryGetValue(line.Id, out var n) ? n : 0;
            var row = new RefundLineRow(line, gone);
            // Every row change re-totals the whole refund rather than patching one line.
            row.QuantityChanged += OnRowQuantityChanged;
            Lines.Add(row);
        }

        // Every row starts at zero, so this first pass leaves the builder empty and CanContinue
        // false.
        Recalculate();
    }

    public Transaction OriginalTransaction { get; }

    public ObservableCollection<RefundLineRow> Lines { get; } = [];

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _canContinue;

    [ObservableProperty]
    private string _subtotalText = "$0.00";

    [ObservableProperty]
    private string _taxText = "$0.00";

    [ObservableProperty]
    private string _totalText = "$0.00";

    [ObservableProperty]
    private string _receiptHeader = string.Empty;

    /// <summary>The reasons a cashier picks from. Fixed, so the report groups cleanly.</summary>
    public IReadOnlyList<RefundReasonOption> ReasonOptions => RefundReasons.All;

    /// <summary>
    /// ReasonNeedsText is derived from the selected reason, so the textbox's visibility is
    /// refreshed with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReasonNeedsText))]
    private RefundReasonOption? _selectedReason;

    [ObservableProperty]
    private string _reasonText = string.Empty;

    /// <summary>Whether the reason picker is asking for Say-why text — it switches the textbox on.</summary>
    public bool ReasonNeedsText => SelectedReason?.NeedsText ?? false;

    /// <summary>The reason the refund carries, or null when none has been picked yet.</summary>
    public string? ReasonCode => SelectedReason?.Code;

    /// <summary>The reason note typed alongside — the whole story when the reason was Other.</summary>
    public string? ReasonNote => string.IsNullOrWhiteSpace(ReasonText) ? null : ReasonText.Trim();

    /// <summary>
    /// The builder, for navigation onward — the screen the cashier comes back to needs exactly
    /// this, lines and all, to picture the refund again.
    /// </summary>
    internal RefundBuilder Builder => _builder;

    /// <summary>
    /// A new reason can make the refund complete or incomplete, so Continue is re-judged.
    /// </summary>
    partial void OnSelectedReasonChanged(RefundReasonOption? value) => Recalculate();

    // Typing the Say-why note re-judges Continue on the spot, like everything else here.
    partial void OnReasonTextChanged(string value) => Recalculate();

    private void OnRowQuantityChanged(object? sender, EventArgs e) => Recalculate();

    /// <summary>
    /// Rebuilds the builder from the quantities on screen and shows whatever it works out to.
    /// This is the whole reason the screen doesn't compute: the builder is the same class the
    /// backend runs, so the number here is the number that will be charged.
    ///
    /// Only rows with a positive quantity are added; the row itself already keeps its quantity
    /// in range (<see cref="RefundLineRow.RefundQuantity"/>), and the restock flag is the only
    /// other thing the builder needs to know.
    /// </summary>
    private void Recalculate()
    {
        // Clears any earlier message first, so an error only stays while the current quantities
        // still cause it.
        ErrorMessage = null;
        // The builder is refilled from every row on each pass, so it is emptied before any line is
        // added.
        _builder.Clear();

        try
        {
            foreach (var row in Lines)
            {
                // Rows left at zero are not sent to the builder. An all-zero screen therefore
                // leaves the builder empty.
                if (row.RefundQuantity <= 0) continue;
                _builder.AddLine(row.OriginalLine.Id, row.RefundQuantity, row.Restock, null);
            }
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
            CanContinue = false;
            return;
        }

        SubtotalText = _builder.Subtotal.ToString();
        TaxText = _builder.TaxTotal.ToString();
        TotalText = _builder.Total.ToString();
        // Both conditions must hold: at least one line is being refunded, and RefundReasons
        // accepts the code and text. With quantity 2 picked but no reason, the totals still show
        // and Continue stays off.
        CanContinue = !_builder.IsEmpty && RefundReasons.IsComplete(ReasonCode, ReasonText);
    }

    /// <summary>
    /// Moves on to the completion screen once something is being refunded and, if it is, the
    /// reason has been filled in.
    ///
    /// The reason is the backstop, not the ergonomics — the screen already won't let Continue
    /// fire without one, but this method checks too, so the rule can't be walked around by
    /// whatever else ends up driving it.
    /// </summary>
    [RelayCommand]
    private void Continue()
    {
        // An empty refund skips this message. It is then stopped by CanContinue below, which is
        // false whenever the builder is empty.
        if (!_builder.IsEmpty && !RefundReasons.IsComplete(ReasonCode, ReasonText))
        {
            ErrorMessage = ReasonNeedsText
                ? "Say why the items are coming back."
                : "Pick a reason for the refund.";
            return;
        }

        // Also covers a failed last recalculation, where CanContinue was set false.
        if (!CanContinue) return;
        // The completion screen is built only now, from this instance in its current state.
        _navigation.NavigateToInstance(_completionFactory(this));
    }

    /// <summary>
    /// Backs out to the till with nothing refunded.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _navigation.NavigateTo<SaleViewModel>();
}

/// <summary>
/// One line of the original sale on the building screen: how many of it to refund, and whether
/// the returned units go back on the shelf.
/// </summary>
public partial class RefundLineRow : ObservableObject
{
    /// <summary>
    /// A row starts with RefundQuantity 0 and Restock false, so nothing is refunded until the
    /// cashier changes it.
    /// </summary>
    public RefundLineRow(TransactionLineItem originalLine, int alreadyRefunded)
    {
        OriginalLine = originalLine;
        AlreadyRefundedQuantity = alreadyRefunded;
    }

    public TransactionLineItem OriginalLine { get; }

    public int OriginalQuantity => OriginalLine.Quantity;

    /// <summary>
    /// How many of this line earlier refunds already gave back.
    /// The screen clamps the selector to what is left of that, so with no refunds the limit
    /// equals the original quantity.
    /// </summary>
    public int AlreadyRefundedQuantity { get; }

    /// <summary>How many are still there to refund.</summary>
    public int MaxRefundable => OriginalQuantity - AlreadyRefundedQuantity;

    public string ProductName => OriginalLine.ProductNameSnapshot;

    public string UnitPriceDisplay => OriginalLine.UnitPrice.ToString();

    /// <summary>
    /// For example, an original quantity of 5 with 2 already refunded reads "3 of 5".
    /// </summary>
    public string RemainingDisplay => $"{MaxRefundable} of {OriginalQuantity}";

    [ObservableProperty]
    private int _refundQuantity;

    [ObservableProperty]
    private bool _restock;

    /// <summary>
    /// Setting RefundQuantity inside this handler runs it again with the clamped value, and that
    /// nested call raises QuantityChanged. The return stops a second event. For example, with
    /// MaxRefundable 3, entering 7 sets 3, and the event fires once for 3.
    /// </summary>
    partial void OnRefundQuantityChanged(int value)
    {
        if (value < 0)
        {
            RefundQuantity = 0;
            return;
        }
        if (value > MaxRefundable)
        {
            RefundQuantity = MaxRefundable;
            return;
        }
        QuantityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The builder is given each row's restock flag, so toggling it re-totals just as a quantity
    /// change does.
    /// </summary>
    partial void OnRestockChanged(bool value) => QuantityChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Raised after a quantity or restock change so the parent can re-total the refund.</summary>
    public event EventHandler? QuantityChanged;

    /// <summary>
    /// Capped at MaxRefundable here, so pressing plus on a full row leaves the value unchanged and
    /// raises no event.
    /// </summary>
    [RelayCommand]
    private void Increment() => RefundQuantity = Math.Min(MaxRefundable, RefundQuantity + 1);

    /// <summary>
    /// Floored at zero, the same lower bound the change handler enforces.
    /// </summary>
    [RelayCommand]
    private void Decrement() => RefundQuantity = Math.Max(0, RefundQuantity - 1);
}
