/*
 * Runs the cash tender screen for a sale. The constructor builds the notes from the sale's amount
 * due, exchange and held tenders. After that, every change to TenderedText is parsed into whole
 * cents and used to recompute the change, whether the sale can complete, and whether the rest can
 * go to card. The quick-cash and exact buttons only set TenderedText, so they take the same path.
 * Completing builds the transaction, adds the exchange, stored-value and cash payments, queues an
 * outbox entry, updates stock and removes the current sale, all in one save, then opens receipt
 * delivery.
 */
using System.Globalization;

using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

using System.Threading.Tasks;


using System.Net.Http;
using System.Net.Http.Json;

using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Inventory;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>Collects the tendered amount for a cash sale and clears the basket.</summary>
public partial class CashPaymentViewModel : ObservableObject
{
    private readonly SaleViewModel _sale;
    private readonly ClientDbContext _context;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;
    /// <summary>
    /// Called only after the save succeeds, with the saved transaction.
    /// </summary>
    private readonly Func<SaleViewModel, Transaction, ReceiptDeliveryViewModel> _deliveryFactory;
    /// <summary>
    /// When null, Recalculate never offers the card split.
    /// </summary>
    private readonly Func<SaleViewModel, Money?, CardPaymentViewModel>? _cardFactory;
    private readonly OutboxSignal? _outboxSignal;

    public CashPaymentViewModel(
        SaleViewModel sale,
        ClientDbContext context,
        SessionState session,
        NavigationService navigation,
        Func<SaleViewModel, Transaction, ReceiptDeliveryViewModel> deliveryFactory,
        Func<SaleViewModel, Money?, CardPaymentViewModel>? cardFactory = null,
        OutboxSignal? outboxSignal = null)
    {
        _outboxSignal = outboxSignal;
        _sale = sale;
        _context = context;
        _session = session;
        _navigation = navigation;
        _deliveryFactory = deliveryFactory;
        _cardFactory = cardFactory;

        TotalText = sale.AmountDue.ToString();
        if (sale.Exchange is not null)
        {
            // The give-back sentence is added only when the excess is above zero cents.
            ExchangeNote = $"Exchange credit {sale.ExchangeApplied} applied."
                + (sale.ExchangeExcess.MinorUnits > 0 ? $" Give back {sale.ExchangeExcess} in cash." : string.Empty);
        }
        if (sale.Held.Count > 0)
        {
            HeldNote = string.Join(" ", sale.Held.Select(h => $"{h.Label} pays {h.Amount}."));
        }

        // Card and store credit are settled up front, so the cash still needed is
        // the total less what those already cover — tendering nothing more completes it.
        if (sale.AmountDue.MinorUnits == 0 && (sale.Exchange is not null || sale.Held.Count > 0))
        {
            // Assigning this runs OnTenderedTextChanged, so "0.00" parses to zero cents, meets the
            // zero amount due, and enables Complete straight away.
            TenderedText = "0.00";
        }

        // Needed when TenderedText stays empty and no change event fires, so the change text and
        // flags still reflect an unparsable tender.
        Recalculate();
    }

    public string? HeldNote { get; }

    public string? ExchangeNote { get; }

    [ObservableProperty]
    private string _totalText = "$0.00";

    [ObservableProperty]
    private string _tenderedText = string.Empty;

    [ObservableProperty]
    private string _changeText = "$0.00";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _canComplete;

    [ObservableProperty]
    private bool _canSplitToCard;

    // What is still owed once the cash is applied (empty when it covers everything).
    [ObservableProperty]
    private string _remainingText = string.Empty;

    [RelayCommand]
    private void QuickCash(string? amount)
    {
        // The invariant culture means a button value such as "50.00" parses the same on any
        // machine, and text that fails to parse leaves the tender unchanged.
        if (decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            TenderedText = value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    [RelayCommand]
    private void Exact()
    {
        // Converts cents to decimal, e.g. 1234 becomes 12.34 and the text "12.34", which parses
        // back to 1234 cents and gives zero change.
        var due = _sale.AmountDue.MinorUnits / 100m;
        TenderedText = due.ToString("0.00", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Goes back to the same sale instance, so the basket is kept.
        _navigation.NavigateToInstance(_sale);
    }

    [RelayCommand]
    private void PayRestByCard()
    {
        // The checks are repeated because the command can run without the binding's state. The
        // parsed cash is passed on, e.g. 5.00 against 12.00 due leaves 7.00 for card.
        if (!CanSplitToCard || _cardFactory is null || !TryParseTender(out var tendered))
        {
            return;
        }

        _navigation.NavigateToInstance(_cardFactory(_sale, tendered));
    }

    [RelayCommand]
    private async Task CompleteAsync()
    {
        // Stops a second run while a save is in progress, and stops a run when the last
        // recalculation found too little tender.
        if (IsBusy || !CanComplete)
        {
            return;
        }

        if (!TryParseTender(out var tendered))
        {
            ErrorMessage = "Enter the cash tendered.";
            return;
        }

        Money change;
        try
        {
            // An InvalidOperationException from the change calculation is shown as the error and
            // stops the sale before IsBusy is set or anything is added.
            change = CashTender.ComputeChange(_sale.AmountDue, tendered);
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
            return;
        }

        IsBusy = true;
        try
        {
            var receiptNumber = await LocalNumbers.NextReceiptNumberAsync(_context, _session.CurrentTerminal);
            // This key belongs to the transaction and is reused as the outbox entry's key, while
            // the cash payment gets a fresh key of its own.
            var idempotency = IdempotencyKey.New();
            // One timestamp is shared by the transaction, the exchange settlement, the payments
            // and the outbox entry.
            var recordedAt = DateTimeOffset.UtcNow;

            var context = new SaleCompletionContext
            {
                MerchantId = _session.CurrentMerchant.Id,
                LocationId = _session.CurrentLocation.Id,
                TerminalId = _session.CurrentTerminal.Id,
                ShiftId = _session.CurrentShift?.Id,
                EmployeeId = _session.CurrentEmployee.Id,
                CustomerId = _sale.Customer?.Id,
                ReceiptNumber = receiptNumber,
                ClientRecordedAt = recordedAt,
                IdempotencyKey = idempotency,
                IsTrainingMode = _session.IsTrainingMode,
            };

            var transaction = _sale.Builder.Build(context);
            // The line extras are tracked for saving and also keyed by LineItemId for the sync
            // request.
            var lineData = SaleLineExtra.From(_sale.Builder, transaction);
            _context.SaleLineExtras.AddRange(lineData);

            if (_sale.Exchange is { } exchange)
            {
                await exchange.SettleAsync(transaction, _sale.ExchangeApplied, _context, recordedAt);
            }

            var storedValue = StoredValueTenders.AddPayments(transaction, _sale.Held, _context, recordedAt);

            // When the tender is zero, as in the fully covered case, no cash payment row is added.
            if (tendered.MinorUnits > 0)
            {
                transaction.Payments.Add(new TransactionPayment
                {
                    Id = TransactionPaymentId.New(),
                    TransactionId = transaction.Id,
                    TenderType = TenderType.Cash,
                    Amount = tendered,
                    ChangeGiven = change,
                    Status = "Captured",
                    IdempotencyKey = IdempotencyKey.New(),
                    RecordedAt = recordedAt,
                });
            }

            // ToDictionary throws if a key is repeated, and that exception ends up in the catch
            // below as an error message.
            var syncRequest = TransactionSyncMapper.ToRequest(transaction, null,
                lineData.ToDictionary(e => e.LineItemId),
                storedValue.ToDictionary(s => s.PaymentId));
            // The entry is pending with its next attempt set to now, so it can be sent at once.
            var outboxEntry = new OutboxEntry
            {
                Id = SyncOutboxId.New(),
                EntityType = nameof(Transaction),
                EntityId = transaction.Id.Value.ToByteArray(),
                Operation = "Create",
                Endpoint = "/api/v1/transactions",
                Method = "POST",
                Payload = OutboxJson.Serialize(syncRequest),
                IdempotencyKey = transaction.IdempotencyKey,
                Status = OutboxStatus.Pending,
                CreatedAt = recordedAt,
                NextAttemptAt = recordedAt,
                Priority = 0,
                SequenceNumber = await LocalNumbers.NextOutboxSequenceAsync(_context),
            };

            _context.Transactions.Add(transaction);
            _context.OutboxEntries.Add(outboxEntry);

            // Training-mode sales are still saved and queued but leave stock unchanged.
            if (!transaction.IsTrainingMode)
            {
                await LocalStock.ApplySaleAsync(_context, transaction);
            }

            await CurrentSaleStore.RemoveWithAsync(_context);

            // This one call commits everything added to the context above. If it throws,
            // navigation never happens.
            await _context.SaveChangesAsync();

            if (storedValue.Count > 0)
            {
                // The outbox is nudged only when stored-value payments were added.
                _outboxSignal?.Poke();
            }

            ChangeText = change.ToString();

            _navigation.NavigateToInstance(_deliveryFactory(_sale, transaction));
        }
        catch (Exception ex)
        {
            // Any failure while building or saving ends here. Whatever this attempt added to the
            // context is dropped, so a retry does not save it twice, and the finally block clears
            // IsBusy so the cashier can try again.
            _context.ChangeTracker.Clear();
            ErrorMessage = $"Could not complete sale: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Recalculate()
    {
        var due = _sale.AmountDue;

        // E.g. with 12.34 due and 20.00 tendered, change is 7.66, Complete is enabled and the card
        // split is hidden.
        if (TryParseTender(out var tendered) && tendered >= due)
        {
            ChangeText = (tendered - due).ToString();
            CanComplete = true;
            CanSplitToCard = false;
            RemainingText = string.Empty;
            return;
        }

        ChangeText = Money.Zero(Currency.Usd).ToString();
        CanComplete = false;
        // Parses again because the earlier call may have failed and left tendered at zero. E.g.
        // 5.00 against 12.34 due gives "7.34 left to pay".
        CanSplitToCard = _cardFactory is not null
            && TryParseTender(out tendered)
            && tendered.MinorUnits > 0
            && !_sale.SalesBlocked
            && !_session.IsTrainingMode;
        RemainingText = CanSplitToCard ? $"{due - tendered} left to pay" : string.Empty;
    }

    partial void OnTenderedTextChanged(string value)
    {
        // Clears an old error on every edit.
        ErrorMessage = null;
        Recalculate();
    }

    private bool TryParseTender(out Money tendered)
    {
        tendered = Money.Zero(Currency.Usd);
        // Empty or negative text is rejected, and tendered stays at zero USD.
        if (!decimal.TryParse(TenderedText, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || value < 0)
        {
            return false;
        }

        // Rounds to whole cents away from zero, e.g. 10.005 becomes 1000.5 and then 1001 cents.
        // The currency is always USD.
        tendered = new Money((long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero), Currency.Usd);
        return true;
    }
}
