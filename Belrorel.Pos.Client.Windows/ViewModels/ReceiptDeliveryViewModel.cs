/*
 * Runs the receipt step after a sale is completed: it prints the receipt, opens the cash drawer
 * when one is due, queues a receipt email and shows the balances of gift cards loaded in the sale.
 * The constructor decides from the printer settings and the payments whether the drawer is due,
 * and StartAutoPrintAsync is the entry point once the screen appears. Every command goes through
 * RunAsync, which lets only one operation run at a time and turns exceptions into ErrorMessage.
 * The drawer flags decide what a retry does. Each print or email re-reads the finished transaction
 * from the database to build the receipt.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Receipts;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Ids = Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// The receipt step shown once a sale is tendered and completed (§6.5):
/// print the receipt to the configured printer, open the cash drawer on cash, and/or
/// queue a customer email from here, without leaving the sale flow.
/// </summary>
public partial class ReceiptDeliveryViewModel : ObservableObject
{
    private static readonly Regex EmailShape = new(
        @"^[^\s@]+@[^\s@]+\.[^\s@]+$",
        RegexOptions.Compiled);

    private readonly SaleViewModel _sale;
    private readonly Transaction _transaction;
    private readonly ClientDbContext _context;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;
    private readonly IPrinterService _printer;
    private readonly ReceiptEmailSubmitter _emailSubmitter;
    private readonly StoreReceiptTextStore? _storeText;

    /// <summary>
    /// May be null, in which case drawer openings are not recorded.
    /// </summary>
    private readonly Audit.TillAuditLog? _audit;

    /// <summary>
    /// Records in the till audit log that the cash drawer opened for a cash sale.
    /// </summary>
    private void AuditDrawerOpened()
    {
        // Tags the entry with the formatted receipt number, the transaction id and the cause
        // "cash_sale"; the employee id is null when no one is signed in.
        _audit?.Record("drawer.opened", _session.CurrentEmployee?.Id, receiptNumber: ReceiptNumbers.Format(_transaction.ReceiptNumber), transactionId: _transaction.Id, details: new Dictionary<string, object> { ["cause"] = "cash_sale" });
    }

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isWorking;

    [ObservableProperty]
    private bool _printCompleted;

    [ObservableProperty]
    private bool _emailQueued;

    /// <summary>Print/drawer failed and can be retried without re-running the whole sale.</summary>
    [ObservableProperty]
    private bool _canRetryPrint;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGiftCardBalance))]
    private string? _giftCardBalanceText;

    /// <summary>Looks up the balances of the gift cards loaded in this sale, so the cashier
    /// can tell the customer and the receipt can show them.
    /// </summary>
    public async Task LoadGiftCardBalancesAsync()
    {
        // Training sales and screens built without a balance service never look up balances.
        if (_loadBalances is null || _transaction.IsTrainingMode)
        {
            return;
        }

        // When the sale loaded no gift cards, the lookup is skipped and no progress status is
        // shown.
        if ((await GiftCardLoadBalances.LoadedCardsAsync(_context, _transaction)).Count == 0)
        {
            return;
        }

        var previous = Status;
        Status = "Checking the gift card balance…";
        var balances = await _loadBalances.FetchAsync(_transaction);
        // Puts back the earlier status only if nothing else replaced the progress text during the
        // await.
        if (Status == "Checking the gift card balance…")
        {
            Status = previous;
        }

        // On an empty result the dictionary stays empty and GiftCardBalanceText stays null, so
        // HasGiftCardBalance is false.
        if (balances.Count == 0)
        {
            return;
        }

        // Keyed by line, not SKU: the same card may be loaded on more than one line of a sale.
        _giftCardBalances = balances.ToDictionary(b => b.LineItemId, b => b.BalanceMinor);
        GiftCardBalanceText = string.Join(
            Environment.NewLine,
            balances.Select(b => $"Gift card {GiftCardCodes.Mask(b.Last4)} balance {Money.Usd(b.BalanceMinor)}"));
    }

    /// <summary>XAML-bound: the balance block only appears when there is one to show.</summary>
    public bool HasGiftCardBalance => !string.IsNullOrEmpty(GiftCardBalanceText);

    private readonly GiftCardLoadBalances? _loadBalances;
    /// <summary>
    /// Starts empty so RenderDocument always passes a non-null map, even when balances were never
    /// loaded.
    /// </summary>
    private IReadOnlyDictionary<Ids.TransactionLineItemId, long> _giftCardBalances =
        new Dictionary<Ids.TransactionLineItemId, long>();

    [ObservableProperty]
    private string _totalText = "$0.00";

    [ObservableProperty]
    private string _receiptNumberText = string.Empty;

    [ObservableProperty]
    private string _emailAddress = string.Empty;

    /// <summary>
    /// True while this cash sale still needs the drawer opened; it is cleared once an opening
    /// succeeds.
    /// </summary>
    private bool _drawerPending;
    /// <summary>
    /// Set by the last failure: true makes a retry reprint the receipt, false makes it only open
    /// the drawer.
    /// </summary>
    private bool _retryPrintsReceipt;

    public ReceiptDeliveryViewModel(
        SaleViewModel sale,
        Transaction transaction,
        ClientDbContext context,
        SessionState session,
        NavigationService navigation,
        IPrinterService printer,
        ReceiptEmailSubmitter emailSubmitter,
        StoreReceiptTextStore? storeText = null,
        Audit.TillAuditLog? audit = null,
        Sales.GiftCardLoadBalances? loadBalances = null)
    {
        _loadBalances = loadBalances;
        _audit = audit;
        _storeText = storeText;
        _sale = sale;
        _transaction = transaction;
        _context = context;
        _session = session;
        _navigation = navigation;
        _printer = printer;
        _emailSubmitter = emailSubmitter;

        TotalText = transaction.Total.ToString();
        ReceiptNumberText = ReceiptNumbers.Format(transaction.ReceiptNumber);
        // Pre-fills the email field from the sale's customer, if that customer has an email.
        if (sale.Customer?.Email is { } customerEmail)
        {
            EmailAddress = customerEmail;
        }

        // The drawer is due only when the printer is set to open it on cash, cash changed hands
        // and the sale is not training.
        _drawerPending = printer.Settings.OpenDrawerOnCash
            && TookCash(transaction)
            && !transaction.IsTrainingMode;
    }

    /// <summary>
    /// Counts a cash payment only when its amount or its change is non-zero; a cash payment of
    /// $0.00 with $0.00 change does not count.
    /// </summary>
    internal static bool TookCash(Transaction transaction) =>
        transaction.Payments.Any(p => p.TenderType == TenderType.Cash && (p.Amount.MinorUnits != 0 || p.ChangeGiven.MinorUnits != 0));

    /// <summary>Called when the receipt step appears: auto-print if configured, else just kick the drawer if due.</summary>
    public async Task StartAutoPrintAsync()
    {
        // Read the loaded gift cards' balances before the receipt prints, so the receipt can show them.
        await LoadGiftCardBalancesAsync();

        // PrintAsync also kicks the drawer when it is due, so the drawer-only path below is used
        // only when auto-print is off.
        if (_printer.Settings.AutoPrint)
        {
            await PrintAsync();
            return;
        }

        if (_drawerPending)
        {
            await RunAsync(OpenDrawerOnlyAsync);
        }
    }

    [RelayCommand]
    private Task RetryPrintAsync() => _retryPrintsReceipt ? PrintAsync() : RunAsync(OpenDrawerOnlyAsync);

    private async Task OpenDrawerOnlyAsync(CancellationToken ct)
    {
        // Returns early when the drawer already opened, so a repeated retry does not open it
        // again.
        if (!_drawerPending)
        {
            return;
        }

        var result = await _printer.OpenDrawerAsync(cancellationToken: ct);
        if (result.IsSuccess)
        {
            _drawerPending = false;
            AuditDrawerOpened();
            CanRetryPrint = false;
            return;
        }

        CanRetryPrint = true;
        // Leaves PrintCompleted alone, so the retry only opens the drawer and does not reprint.
        _retryPrintsReceipt = false;
        ErrorMessage = "The cash drawer didn't open: " + result.ErrorMessage;
    }

    private async Task<bool> PrintReceiptAsync(ReceiptDocument document, CancellationToken ct)
    {
        // Captures the request before the call, because the drawer may open even when the print
        // itself fails.
        var openDrawer = _drawerPending;
        var result = await _printer.PrintReceiptAsync(document, openDrawer, ct);
        // Clears the pending drawer and records the audit entry before the failure check, so a
        // failed print does not open the drawer a second time on retry.
        if (result.DrawerOpened)
        {
            _drawerPending = false;
            AuditDrawerOpened();
        }

        if (!result.IsSuccess)
        {
            CanRetryPrint = true;
            _retryPrintsReceipt = true;
            // The message mentions the drawer only when it was still due and did not open.
            ErrorMessage = _drawerPending
                ? "The receipt didn't print and the drawer didn't open: " + (result.ErrorMessage ?? "printer error.")
                : "The receipt didn't print: " + (result.ErrorMessage ?? "printer error.");
            return false;
        }

        // After a successful print that asked for the drawer, the drawer is no longer due, even if
        // the result did not report it opening.
        if (openDrawer)
        {
            _drawerPending = false;
        }

        CanRetryPrint = false;
        PrintCompleted = true;
        return true;
    }

    [RelayCommand]
    private Task PrintAsync() => RunAsync(async ct =>
    {
        var document = RenderDocument(forPrint: true);
        if (await PrintReceiptAsync(document, ct))
        {
            // With no printer configured, a successful result means the receipt was saved to a
            // file, and the status says so.
            Status = _printer.Settings.IsConfigured
                ? "Receipt printed."
                : "No printer set up: receipt saved to a file.";
        }
    });

    [RelayCommand]
    private Task EmailAsync() => RunAsync(async ct =>
    {
        // Checks the address before any database reads, so an invalid address costs nothing.
        if (!EmailShape.IsMatch(EmailAddress.Trim()))
        {
            ErrorMessage = "Enter a valid email address.";
            return;
        }

        var document = RenderDocument(forPrint: false);
        // Only queues the email; EmailQueued means it was handed to the submitter, not that it was
        // delivered.
        await _emailSubmitter.EnqueueAsync(_transaction, document, EmailAddress.Trim(), ct);
        EmailQueued = true;
        Status = "Email queued for delivery.";
    });

    [RelayCommand]
    private Task BothAsync() => RunAsync(async ct =>
    {
        var printDocument = RenderDocument(forPrint: true);
        // A failed print ends the command before the email, and the error and retry state are
        // already set.
        if (!await PrintReceiptAsync(printDocument, ct))
        {
            return;
        }

        var emailDocument = RenderDocument(forPrint: false);
        // Runs after a successful print, so an invalid address leaves PrintCompleted true and only
        // reports the email problem.
        if (!EmailShape.IsMatch(EmailAddress.Trim()))
        {
            ErrorMessage = "Printed, but email address was invalid.";
            return;
        }

        await _emailSubmitter.EnqueueAsync(_transaction, emailDocument, EmailAddress.Trim(), ct);
        EmailQueued = true;
        Status = "Printed and email queued.";
    });

    [RelayCommand]
    private void Skip() => FinishAndReturnToSale();

    /// <summary>
    /// Does the same as Skip; both end the receipt step.
    /// </summary>
    [RelayCommand]
    private void Done() => FinishAndReturnToSale();

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1506",
        Justification = "A few flat reads (the transaction, its payments, the extras and the stored-value ref) to build one document; splitting it would only passthrough what is already derived (§8.2).")]
    private ReceiptDocument RenderDocument(bool forPrint)
    {
        // Read the freshly-finished transaction back (AsNoTracking, so a fresh query doesn't trip
        // over the still-tracked sale entities) and render it, either for the printer or for e-mail.
        //
        // `ApprovedByEmployeeId` is not a Transaction column, so it is read from the ManualCardEntry
        // sidecar and handed to the renderer for the receipt's manual-entry lines.
        var finished = _context.Transactions
            .AsNoTracking()
            .Include(t => t.LineItems)
            .Include(t => t.Payments)
            .Include(t => t.CartTaxes)
            .Include(t => t.Customer)
            .Single(t => t.Id == _transaction.Id);
        // Keyed by payment id, so the renderer can match each manually entered card payment to its
        // approver.
        var approvedBy = _context.ManualCardEntries
            .AsNoTracking()
            .Where(e => e.TransactionId == _transaction.Id)
            .ToDictionary(e => e.TransactionPaymentId, e => e.ApprovedByEmployeeId);

        // CurrentMerchant and CurrentLocation must be set by this point; the terminal and employee
        // may be null.
        return ReceiptRenderer.Render(
            finished,
            _session.CurrentMerchant!,
            _session.CurrentLocation!,
            _session.CurrentTerminal,
            _session.CurrentEmployee,
            template: ReceiptTemplate.Standard,
            fullGiftCardCodes: forPrint,
            storeText: _storeText?.Current,
            manualEntries: approvedBy,
            lines: _context.SaleLineExtras
                .AsNoTracking()
                .Where(e => e.TransactionId == _transaction.Id)
                .ToDictionary(e => e.LineItemId),
            storedValue: _context.StoredValuePayments
                .AsNoTracking()
                .Where(p => p.OwnerId == _transaction.Id.ToString())
                .ToDictionary(p => p.PaymentId),
            giftCardBalances: _giftCardBalances);
    }

    private void FinishAndReturnToSale()
    {
        // Resets the sale before showing it again, so the cashier returns to an empty sale.
        _sale.OnSaleCompleted();
        _navigation.NavigateToInstance(_sale);
    }

    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        // A second command started while one is running is ignored rather than queued.
        if (IsWorking)
        {
            return;
        }

        // Clears the previous error so that any message shown afterwards belongs to this
        // operation.
        ErrorMessage = null;
        IsWorking = true;
        try
        {
            // No token is ever cancelled, so work runs until it finishes or throws.
            await work(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Any exception from printing, rendering or queueing shows up as a message instead of
            // crashing the screen.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the working flag never stays set and blocks the
            // next command.
            IsWorking = false;
        }
    }
}
