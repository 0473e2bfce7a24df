/*
 * Lets staff find a completed sale to refund, either by a typed receipt number or by picking it
 * from a list of this terminal's recent sales, and then hands the loaded sale to a refund-building
 * page. Each activation refills RecentSales. The sales are read first, then their earlier refunds,
 * tenders, stored-value details and refund reason codes, and these are joined in memory into one
 * row per sale. Both find commands go through OpenAsync, which checks training mode and status
 * before it navigates. The find, open and reprint commands share IsBusy, so while one is running
 * the others return at once.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>Finds a completed sale to refund — by its receipt number or by picking it from this
/// terminal's recent sales.</summary>
public partial class RefundLookupViewModel : ObservableObject, IActivatable
{
    /// <summary>How many recent sales to offer. Refunds happen days/weeks later — deep enough to be
    /// useful, small enough to scan.</summary>
    public const int RecentCount = 30;

    private readonly ClientDbContext _context;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;
    /// <summary>
    /// Builds the refund page from a sale that OpenAsync loaded untracked, with its line items,
    /// payments and customer included.
    /// </summary>
    private readonly Func<Transaction, RefundBuildingViewModel> _buildingFactory;
    private readonly ILogger<RefundLookupViewModel>? _logger;
    /// <summary>The recent-sales load started by the last activation; awaited before an open queries the context.</summary>
    private Task _recentLoad = Task.CompletedTask;
    [ObservableProperty] private string _receiptNumberText = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    /// <summary>This terminal's most recent completed sales, newest first — opening one starts a
    /// refund of that sale.</summary>
    public ObservableCollection<RecentSale> RecentSales { get; } = [];
    [ObservableProperty] private string? _recentSalesNote;
    [ObservableProperty] private string? _reprintMessage;
    /// <summary>
    /// Optional: when no reprinter is supplied, the Reprint command returns without doing anything.
    /// </summary>
    private readonly ReceiptReprinter? _reprinter;

    public RefundLookupViewModel(
        ClientDbContext context,
        SessionState session,
        NavigationService navigation,
        Func<Transaction, RefundBuildingViewModel> buildingFactory,
        ILogger<RefundLookupViewModel>? logger = null,
        ReceiptReprinter? reprinter = null)
    {
        _reprinter = reprinter;
        _context = context;
        _session = session;
        _navigation = navigation;
        _buildingFactory = buildingFactory;
        _logger = logger;
    }

    /// <summary>
    /// Wiring for <see cref="IActivatable" /> — runs each time this page is shown.
    /// </summary>
    public void OnActivated()
    {
        // The returned task is kept but not awaited here, so the page shows at once without waiting for the list.
        // LoadRecentSalesAsync catches its own errors and reports them through RecentSalesNote.
        _recentLoad = LoadRecentSalesAsync();
    }

    /// <summary>Lists this terminal's recent completed sales, so a refund can start from the sale
    /// itself instead of a receipt number. Newest first; refreshed whenever the lookup is opened.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "A failed listing reads as nothing loaded; the lookup's own controls still work.")]
    [SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task",
        Justification = "Single-threaded UI; continuations belong on the dispatcher.")]
    public async Task LoadRecentSalesAsync()
    {
        // Every query sits inside this try. If any of them fails, control goes to the catch before
        // RecentSales is cleared, so the rows already listed stay on screen.
        try
        {
            var merchant = _session.CurrentMerchant;
            var terminal = _session.CurrentTerminal;
            if (merchant is null || terminal is null)
            {
                RecentSalesNote = "Sign in to see this terminal's sales.";
                return;
            }

            // Keeps only completed sales of the signed-in merchant and terminal whose training
            // flag matches the session, so training and real sales never appear together. Items
            // sums quantities across lines: lines with quantities 2 and 1 give 3.
            var sales = await _context.Transactions.AsNoTracking()
                .Where(t => t.MerchantId == merchant.Id
                            && t.TerminalId == terminal.Id
                            && t.Status == TransactionStatus.Completed
                            && t.IsTrainingMode == _session.IsTrainingMode)
                .OrderByDescending(t => t.ClientRecordedAt)
                .Take(RecentCount)
                .Select(t => new
                {
                    t.Id,
                    t.ReceiptNumber,
                    t.ClientRecordedAt,
                    t.Total,
                    Items = t.LineItems.Sum(l => l.Quantity),
                })
                .ToListAsync();

            // Cast to nullable because OriginalTransactionId is nullable, so Contains compares
            // values of the same type inside the query.
            var ids = sales.Select(s => (TransactionId?)s.Id).ToList();

            // One query for every refund already posted against the listed sales, so the picker shows
            // which can still be refunded in full — and how much is still to take back.
            var refunds = await _context.Refunds.AsNoTracking()
                .Where(r => ids.Contains(r.OriginalTransactionId))
                .Select(r => new { r.Id, r.OriginalTransactionId, r.Total, r.Reason })
                .ToListAsync();
            // The .Value cannot fail here, because only refunds that matched a listed sale id were
            // loaded. Amounts add in minor units: refunds of 500 and 250 give 750. Sales with no
            // refund are absent from the dictionary and read back as 0.
            var alreadyRefunded = refunds
                .GroupBy(r => r.OriginalTransactionId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Total.MinorUnits));

            // One query for every tender of the listed sales, named for the picker.
            var saleIds = sales.Select(s => s.Id).ToList();
            var tenders = await _context.TransactionPayments.AsNoTracking()
                .Where(p => saleIds.Contains(p.TransactionId))
                .Select(p => new { p.Id, p.TransactionId, p.TenderType })
                .ToListAsync();
            // Stored-value rows are matched on their string OwnerId against the sale ids as
            // strings, and keyed by PaymentId. ToDictionaryAsync throws on a duplicate PaymentId,
            // which sends the whole listing to the catch.
            var ownerIds = saleIds.Select(i => i.ToString()).ToList();
            var storedValue = await _context.StoredValuePayments.AsNoTracking()
                .Where(s => ownerIds.Contains(s.OwnerId))
                .ToDictionaryAsync(s => s.PaymentId);
            // Tender labels are de-duplicated before joining, so two cash payments and one card
            // payment show as "Cash · Card". A payment with no stored-value row passes a null
            // last4.
            var tendersBySale = tenders.GroupBy(p => p.TransactionId)
                .ToDictionary(g => g.Key, g => string.Join(" · ", g.Select(p =>
                    TenderLabel(p.TenderType,
                        storedValue.GetValueOrDefault(p.Id.ToString())?.Last4)).Distinct()));

            // Each earlier refund's reason, described from its stored reason code and text — shown
            // on the sale's row.
            var refundIds = refunds.Select(r => r.Id).ToList();
            // Refunds without a RefundExtras row get the default ReasonCode from GetValueOrDefault
            // below. A duplicate RefundId throws and ends up in the catch.
            var reasonCodes = await _context.RefundExtras.AsNoTracking()
                .Where(e => refundIds.Contains(e.RefundId))
                .ToDictionaryAsync(e => e.RefundId, e => e.ReasonCode);
            // Descriptions that come back null are dropped and repeats are removed, then the rest
            // are joined with "; ". A sale with no refunds has no entry at all.
            var reasonsBySale = refunds
                .GroupBy(r => r.OriginalTransactionId!.Value)
                .ToDictionary(g => g.Key,
                    g => string.Join("; ", g.Select(r => RefundReasons.Describe(
                            reasonCodes.GetValueOrDefault(r.Id), r.Reason))
                        .Where(d => d is not null).Distinct()));

            // Clearing waits until every query has succeeded, so a failed refresh never leaves an
            // empty list behind.
            RecentSales.Clear();
            foreach (var s in sales)
            {
                // The recorded time is converted to local time before formatting. A single item
                // reads "1 item" and any other count reads "N items", including "0 items". An
                // empty reasons string becomes null, so the row shows no reasons.
                RecentSales.Add(new RecentSale(
                    s.Id,
                    ReceiptNumbers.Format(s.ReceiptNumber),
                    s.ClientRecordedAt.ToLocalTime().ToString("MMM d, h:mm tt", System.Globalization.CultureInfo.CurrentCulture),
                    s.Items == 1 ? "1 item" : $"{s.Items} items",
                    s.Total,
                    alreadyRefunded.GetValueOrDefault(s.Id))
                {
                    Tenders = tendersBySale.GetValueOrDefault(s.Id) ?? string.Empty,
                    RefundReasons = reasonsBySale.GetValueOrDefault(s.Id) is { Length: > 0 } r ? r : null,
                });
            }

            RecentSalesNote = RecentSales.Count == 0 ? "No sales on this terminal yet." : null;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not load recent sales for refunds");
            RecentSalesNote = "Recent sales couldn't be loaded. Enter the receipt number instead.";
        }
    }

    /// <summary>Opens the sale whose receipt number was typed in.</summary>
    [RelayCommand]
    private async Task FindAsync()
    {
        // Stops a second lookup while an open or a reprint is still running.
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        // Text that ReceiptNumbers cannot parse never reaches the database.
        if (!ReceiptNumbers.TryParse(ReceiptNumberText, out var receipt))
        {
            ErrorMessage = "Enter the receipt number, e.g. 02-000123.";
            return;
        }

        // Assumes a signed-in merchant and terminal. The query matches the receipt number within the
        // merchant and terminal, and OpenAsync checks training mode and status afterwards.
        var merchantId = _session.CurrentMerchant!.Id;
        var terminalId = _session.CurrentTerminal!.Id;
        await OpenAsync(
            t => t.MerchantId == merchantId && t.TerminalId == terminalId && t.ReceiptNumber == receipt,
            $"No sale on this terminal has receipt #{ReceiptNumbers.Format(receipt)}. A sale can only be refunded at the terminal that rang it up.");
    }

    /// <summary>Opens a sale picked from the recent-sales list.</summary>
    [RelayCommand]
    private async Task OpenSaleAsync(RecentSale? sale)
    {
        // A null row or a busy page makes the command do nothing.
        if (sale is null || IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        var merchantId = _session.CurrentMerchant!.Id;
        // The sale is loaded again by id rather than taken from the row, so it is read fresh from
        // the database.
        await OpenAsync(
            t => t.MerchantId == merchantId && t.Id == sale.TransactionId,
            $"Sale #{sale.Receipt} is no longer on this terminal.");
    }

    /// <summary>Loads the chosen sale (with its lines and payments) and starts a refund of it.</summary>
    [SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task",
        Justification = "Single-threaded UI; continuations belong on the dispatcher.")]
    private async Task OpenAsync(System.Linq.Expressions.Expression<Func<Transaction, bool>> which, string notFound)
    {
        // Set before the query and reset in finally, so every return path and every thrown error
        // clears it again.
        IsBusy = true;
        try
        {
            await _recentLoad;
            // Lines, payments and customer are included because the refund page is built from this
            // single untracked object.
            var original = await _context.Transactions.AsNoTracking()
                .Include(t => t.LineItems)
                .Include(t => t.Payments)
                .Include(t => t.Customer)
                .FirstOrDefaultAsync(which);

            if (original is null)
            {
                ErrorMessage = notFound;
                return;
            }

            // Checked before status, so a sale from the other mode gets a message about training
            // rather than about its status.
            if (original.IsTrainingMode != _session.IsTrainingMode)
            {
                ErrorMessage = original.IsTrainingMode
                    ? $"Sale #{ReceiptNumbers.Format(original.ReceiptNumber)} was a training sale. Switch training on to refund it."
                    : $"Sale #{ReceiptNumbers.Format(original.ReceiptNumber)} is a real sale and can't be refunded in training.";
                return;
            }

            // Only completed sales pass. Any other status is named in the message through its enum
            // name.
            if (original.Status != TransactionStatus.Completed)
            {
                ErrorMessage = $"Sale #{ReceiptNumbers.Format(original.ReceiptNumber)} is {original.Status} and cannot be refunded.";
                return;
            }

            // Reached only once the sale exists, its mode matches the session and its status is
            // Completed.
            _navigation.NavigateToInstance(_buildingFactory(original));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>How a tender is named on a completed sale.</summary>
    private static string TenderLabel(TenderType tender, string? last4) => tender switch
    {
        TenderType.Cash => "Cash",
        TenderType.Card => "Card",
        TenderType.GiftCard => "Gift card " + GiftCardCodes.Mask(last4),
        TenderType.StoreCredit => "Store credit",
        TenderType.Exchange => "Exchange",
        _ => tender.ToString(),
    };

    /// <summary>Reprints the sale behind a recent-sale row (customer copy).</summary>
    [SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task",
        Justification = "Single-threaded UI; continuations belong on the dispatcher.")]
    [RelayCommand]
    private async Task ReprintSaleAsync(RecentSale? sale)
    {
        // Also returns when no reprinter was supplied, leaving ReprintMessage unchanged.
        if (sale is null || _reprinter is null || IsBusy)
        {
            return;
        }

        IsBusy = true;
        // Shown while the reprint runs, and replaced by the result message or the failure text.
        ReprintMessage = "Reprinting #" + sale.Receipt + "...";
        try
        {
            var result = await _reprinter.ReprintSaleAsync(sale.TransactionId, CancellationToken.None);
            // Only a print result that reports failure gets the retry hint. A null Print or a
            // successful one shows the reprinter's message as it is.
            ReprintMessage = result.Print is { IsSuccess: false }
                ? result.Message + " Press Reprint to try again."
                : result.Message;
        }
        catch (Exception ex)
        {
            // Any exception is reported here instead of being thrown, and finally still clears
            // IsBusy.
            ReprintMessage = "Reprint failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Leaves for the sale page directly. The typed receipt number and any messages are not reset
    /// here.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _navigation.NavigateTo<SaleViewModel>();
}
