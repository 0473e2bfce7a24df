/*
 * Runs a till's card payment from sending the amount to the reader, through polling its status, to
 * recording the sale locally. ChargeAsync is the single entry point. It retries a failed save,
 * re-checks a charge saved before a restart or a lost answer, or starts a new charge, and then
 * polls until the status is final. The attempt is kept both in fields and in the till's saved
 * sale, so every path can find it again, and ForgetIntent is where both are dropped once an
 * attempt ends for good. A success goes through FinalizeAsync and RecordTransactionAsync, which
 * write the sale, payments, stock, held-sale removal and sync entry in one save. A result that
 * cannot be learned is held until a manager says whether the customer was charged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Sales;
using Microsoft.Extensions.Logging;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Payments;
using Belrorel.Pos.Contracts.Payments;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// The card-reader payment screen: ask the server to start a PaymentIntent on the
/// till's reader, wait for the card to be tapped, and show the result. Declines
/// stay on the screen so the cashier can try again or go back; an approved charge
/// records the sale and hands off to receipt delivery.
/// </summary>
public partial class CardPaymentViewModel : ObservableObject, IActivatable
{
    /// <summary>Shown when a card payment from before a restart turned out to have gone through.</summary>
    public const string RecoveredChargeMessage =
        "The card payment from before the restart went through. The sale has been completed.";

    /// <summary>Shown when the earlier card payment could not be checked this time.</summary>
    public const string CheckNeedsNetworkMessage =
        "Checking the earlier card payment needs the network. Reconnect, then try again.";

    /// <summary>Shown when the earlier card attempt is known not to have been charged.</summary>
    public const string NotChargedMessage =
        "The earlier card payment didn't go through. You can take payment now.";

    /// <summary>Shown when a non-manager tries to clear an unknown card payment.</summary>
    public const string ManagerNeededMessage =
        "Only an owner or manager can clear an unknown card payment.";

    /// <summary>Shown after a manager confirmed the card WAS charged and the sale carries no PaymentIntent.</summary>
    public const string RecordedManuallyMessage =
        "The sale was recorded as a card payment (recorded manually after an unknown card result).";

    /// <summary>Shown after a manager confirmed the card WAS NOT charged and the cart came back for a retry.</summary>
    public const string ClearedNotChargedMessage =
        "Cleared by a manager: the card was not charged. You can take payment now.";

    /// <summary>Shown when a recovery check found the payment already recorded.</summary>
    public const string AlreadyRecordedMessage =
        "This card payment was already recorded with a sale, so nothing was charged or recorded again. The cart has been cleared.";

    /// <summary>Shown when the card went through but its sale could not be put back together.</summary>
    public static string CouldNotRebuildMessage(long amountMinor, string currency) =>
        $"The card was charged {currency.ToUpperInvariant()} {amountMinor / 100m:0.00}. " +
        "The sale could not be rebuilt; record it manually and contact support.";

    /// <summary>Shown when the terminal had no answer for a fresh attempt and that attempt is too old to repeat.</summary>
    public static string UnknownResultMessage(long amountMinor, string currency, DateTimeOffset startedAt)
    {
        // A default StartedAt prints as an unknown date; otherwise the saved time is shown in the
        // till's local time, in the short general date and time format.
        var started = startedAt == default ? "an unknown date" : startedAt.ToLocalTime().ToString("g");
        // Amounts are minor units divided by 100 with two decimals, so 1234 with currency usd
        // reads "USD 12.34".
        return $"A card payment for {currency.ToUpperInvariant()} {amountMinor / 100m:0.00} was started on " +
               started + " and its result is unknown. Check the card reader's history or the Stripe dashboard " +
               "before taking payment again. A manager can then clear this.";
    }

    private readonly SaleViewModel _sale;
    private readonly ClientDbContext _context;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;
    private readonly PaymentsApiClient _api;
    /// <summary>
    /// Builds the receipt delivery screen from the sale and its recorded transaction; Done uses it
    /// only once a transaction exists.
    /// </summary>
    private readonly Func<SaleViewModel, Transaction, ReceiptDeliveryViewModel> _deliveryFactory;
    /// <summary>
    /// When null, nothing survives a restart: the constructor finds no saved attempt and
    /// SavePending only updates the field.
    /// </summary>
    private readonly CurrentSaleStore? _currentSale;
    /// <summary>
    /// When absent, ClearUnknown never gets an approver and always reports that a manager is
    /// needed.
    /// </summary>
    private readonly IManagerApproval? _managerApproval;
    private readonly ILogger<CardPaymentViewModel>? _logger;
    private readonly TillAuditLog? _audit;
    /// <summary>
    /// Cash already taken in a split payment; the constructor keeps it only when it is positive and
    /// below the sale's amount due.
    /// </summary>
    private readonly Money? _cashPortion;

    // Set only by a manager confirming "the customer WAS charged": the approving
    // manager, who becomes the recorded payment's ManualCardEntry. Null for every
    // ordinary card sale.
    private EmployeeId? _clearApprover;

    /// <summary>
    /// The saved card attempt: amount, start key, request, priced cart and cash part. Together with
    /// _paymentIntentId it decides IsUnsettled.
    /// </summary>
    private PendingCardPayment? _pending;
    /// <summary>
    /// Replaced on each Charge. Cancelling it stops an in-flight poll or re-send, and ChargeAsync
    /// handles that in its OperationCanceledException catches.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Known only after the server answered a start; null while that answer is outstanding or was
    /// lost.
    /// </summary>
    private string? _paymentIntentId;
    /// <summary>
    /// Reused for every send of the same start, so a re-send counts as the same attempt rather than
    /// a second charge; it is also stamped on the recorded card payment.
    /// </summary>
    private IdempotencyKey? _startKey;
    /// <summary>
    /// Set by FinalizeAsync just before recording. Once set, Charge retries the save, and the
    /// cancel paths refuse to walk away from the charge.
    /// </summary>
    private PaymentStatusResponse? _succeededStatus;
    /// <summary>
    /// Set only after SaveChangesAsync succeeds; it is what stops a second recording and sends Done
    /// to receipt delivery.
    /// </summary>
    private Transaction? _completedTransaction;
    /// <summary>
    /// Tells a cancel pressed on this screen apart from the screen going away, since both reach
    /// ChargeAsync as the same OperationCanceledException.
    /// </summary>
    private bool _cancelRequested;

    /// <summary>
    /// Shows AmountDue, which is only the card part when cash was split off; set once in the
    /// constructor.
    /// </summary>
    [ObservableProperty]
    private string _totalText = "$0.00";

    [ObservableProperty]
    private string _statusText = "Press Charge to send the amount to the reader.";

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// The generated property also raises change notifications for the derived Can flags, so bound
    /// buttons re-evaluate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCharge), nameof(CanGoBack), nameof(CanCancelCharge))]
    private bool _isCharging;

    /// <summary>
    /// True only while CancelIntentAsync waits on the server's cancel; it disables Charge and Back
    /// so a second charge cannot start mid-cancel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCharge), nameof(CanGoBack), nameof(CanCancelCharge))]
    private bool _isCancelling;

    /// <summary>
    /// Once approved, Charge and Back stay disabled and only Done leads away.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCharge), nameof(CanGoBack))]
    private bool _isApproved;

    /// <summary>
    /// Marks an attempt that ended without a recorded sale; cleared at the start of each Charge and
    /// on success.
    /// </summary>
    [ObservableProperty]
    private bool _isDeclined;

    // Set when a start was sent but its answer was lost: the customer may have
    // been charged, so Charge must ask the terminal again instead of charging.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChargeButtonText))]
    private bool _needsPendingCheck;

    /// <summary>
    /// While a check is owed, the same button re-runs the recovery in ChargeAsync instead of
    /// starting a charge, so its label changes.
    /// </summary>
    public string ChargeButtonText => NeedsPendingCheck ? "Retry" : "Charge";

    /// <summary>
    /// This till's card attempt got no answer and is too old to re-send, so its
    /// result is unknown. Charge stays off until a manager clears it through
    /// <see cref="ClearUnknownCommand"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCharge), nameof(CanClearUnknown))]
    private bool _isResultUnknown;

    /// <summary>
    /// A manager approved clearing the unknown payment, so the cashier puts the
    /// question to them: was the customer charged, or not. This is
    /// <see cref="IsResultUnknown"/>'s substate, not an alternative to it — both
    /// <see cref="CustomerChargedCommand"/> and <see cref="CustomerNotChargedCommand"/>
    /// are only reachable from here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClearUnknown))]
    private bool _isAskingWhetherCharged;

    /// <summary>True while an unknown card payment can be cleared at all.</summary>
    public bool CanClearUnknown => IsResultUnknown && !IsAskingWhetherCharged;

    /// <summary>
    /// A 5000 sale with 2000 paid in cash asks the reader for 3000; with no cash portion the whole
    /// 5000 is charged.
    /// </summary>
    public Money AmountDue => _cashPortion is { } cash ? _sale.AmountDue - cash : _sale.AmountDue;

    /// <summary>
    /// Null when no cash was split off; set once in the constructor.
    /// </summary>
    public string? CashPortionText { get; }

    // Poll cadence and time budget. Internal so tests can shrink them.
    internal TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Counted from the start of each poll. At the one-second interval, a reader left idle is asked
    /// about 120 times before the charge is cancelled as timed out.
    /// </summary>
    internal TimeSpan PollTimeout { get; set; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Caps each wait between in-progress re-sends, so a server asking for 10 seconds is still
    /// retried after 5.
    /// </summary>
    internal TimeSpan InProgressRetryCap { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Total tries for a re-sent start, the first send included, so at most three waits happen
    /// before the in-progress error is passed on.
    /// </summary>
    internal int InProgressAttempts { get; set; } = 4;

    /// <summary>
    /// An unknown result blocks Charge but not Back, so the cashier can leave while a manager is
    /// found.
    /// </summary>
    public bool CanCharge => !IsCharging && !IsCancelling && !IsApproved && !IsResultUnknown;
    public bool CanGoBack => !IsCharging && !IsCancelling && !IsApproved;
    /// <summary>
    /// Only offered during a charge, and not while a cancel is already running.
    /// </summary>
    public bool CanCancelCharge => IsCharging && !IsCancelling;

    /// <summary>
    /// The finished transaction once the charge is approved and the sale recorded;
    /// null until then. Exposed so tests can confirm the recorded sale matches what
    /// the card approved.
    /// </summary>
    internal Transaction? CompletedTransaction => _completedTransaction;

    /// <summary>
    /// Restores any saved card attempt first, because that attempt decides both the cash portion
    /// and whether Charge must recover instead of charging.
    /// </summary>
    public CardPaymentViewModel(
        SaleViewModel sale,
        ClientDbContext context,
        SessionState session,
        NavigationService navigation,
        PaymentsApiClient api,
        Func<SaleViewModel, Transaction, ReceiptDeliveryViewModel> deliveryFactory,
        Money? cashPortion = null,
        CurrentSaleStore? currentSale = null,
        IManagerApproval? managerApproval = null,
        ILogger<CardPaymentViewModel>? logger = null,
        TillAuditLog? audit = null)
    {
        _sale = sale;
        _context = context;
        _session = session;
        _navigation = navigation;
        _api = api;
        _deliveryFactory = deliveryFactory;
        _currentSale = currentSale;
        _managerApproval = managerApproval;
        _logger = logger;
        _audit = audit;

        // A charge may have gone out before a restart: keep it so Charge
        // re-checks it instead of charging again.
        var pending = currentSale?.LoadPendingCard();
        if (pending is not null)
        {
            // The till holds one card attempt, not one per cart. A partial cash
            // amount is remembered with the charge it came with, so after a
            // restart the rebuilt cart is not charged in full even though it
            // includes the cash part of the payment.
            cashPortion = pending.CashPortionMinor is > 0
                ? new Money(pending.CashPortionMinor.Value, sale.Builder.Total.Currency)
                : null;
            _pending = pending;
            _paymentIntentId = pending.PaymentIntentId;
            // An unreadable saved key leaves _startKey null rather than throwing.
            _startKey = IdempotencyKey.TryParse(pending.StartIdempotencyKey, out var priorStart)
                ? priorStart
                : null;
            // The constructor makes no network call; the check is left to Charge, which
            // OnActivated triggers.
            NeedsPendingCheck = true;
            StatusText = "Checking the card payment from before the restart…";
        }

        // Only a positive cash part below the amount due counts. With 5000 due, 2000 cash is kept,
        // while 0, or 5000 or more, becomes null and the card is asked for the whole amount.
        _cashPortion = cashPortion is { MinorUnits: > 0 } portion && portion < sale.AmountDue ? portion : null;
        TotalText = AmountDue.ToString();
        CashPortionText = _cashPortion is { } cash ? $"{cash} paid in cash" : null;
    }

    // Clock seam for the unknown-result cutoff: a pending charge that is old
    // enough to be held rather than re-asked. Internal so tests can age it.
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>Re-checks a charge left unsettled as soon as the screen is shown.</summary>
    public void OnActivated()
    {
        // Skipped while a result is held as unknown, since CanCharge is then false and only a
        // manager can clear it.
        if (NeedsPendingCheck && CanCharge)
        {
            // Started without awaiting; ChargeAsync catches its own failures and reports them
            // through the status properties.
            ChargeCommand.ExecuteAsync(null);
        }
    }

    [RelayCommand]
    private async Task ChargeAsync()
    {
        // Presses while a charge, cancel, approval or unknown result is in place do nothing.
        if (!CanCharge)
        {
            return;
        }
        ErrorMessage = null;
        IsDeclined = false;
        IsCharging = true;
        // Reset so that an earlier Cancel press cannot swallow this attempt's cancellation.
        _cancelRequested = false;

        // A poll left from an earlier attempt is stopped before the new token is issued, so two
        // loops do not poll at once.
        _pollCts?.Cancel();
        _pollCts = new CancellationTokenSource();
        var cancellationToken = _pollCts.Token;

        try
        {
            if (_succeededStatus is { } captured)
            {
                // The card charged but recording failed last time: retry the
                // save instead of charging again.
                await FinalizeAsync(captured);
                return;
            }

            if (NeedsPendingCheck && (_paymentIntentId is not null || (_pending is not null)))
            {
                // Two ways to recover: re-ask the saved intent, or — when the
                // start call's answer was lost — re-send the start with the same
                // key. A finished charge records the sale (the money already
                // moved); an in-flight one drops into the normal poll; a dead one
                // leaves the cart ready for a new attempt.
                await CheckPendingAsync(cancellationToken);
                return;
            }

            PaymentStatusResponse? status = null;
            // A remembered intent outside recovery is asked about once. A null or failed answer
            // drops it so a new start follows; any other status is polled instead of starting
            // again.
            if (_paymentIntentId is { } intentId)
            {
                StatusText = "Checking the previous charge…";
                status = await _api.GetStatusAsync(intentId, cancellationToken);
                if (status is null || IsFailed(status))
                {
                    ForgetIntent();
                    status = null;
                }
            }

            if (status is null)
            {
                StatusText = "Sending amount to reader…";
                // The request carries only the reader's share (AmountDue, net of any cash part)
                // and always enables tipping.
                var request = new PaymentStartRequest
                {
                    MerchantId = _session.CurrentMerchant.Id.ToString(),
                    TerminalId = _session.CurrentTerminal.Id.ToString(),
                    AmountMinor = AmountDue.MinorUnits,
                    Currency = _sale.Builder.Total.Currency.IsoCode,
                    EnableTipping = true,
                };
                // The ??= keeps a key already held, so a start sent again after a lost answer
                // reuses it; a new key is made only for a fresh attempt.
                var startKey = _startKey ??= IdempotencyKey.New();
                var pendingStart = PendingCardStart.From(request);
                // The attempt is saved before the request goes out, so if the till stops while
                // waiting, the restart re-checks instead of charging blind. It keeps the priced
                // cart and the cash part so the resumed cart can be matched and is not charged in
                // full.
                SavePending(new PendingCardPayment(
                    PaymentIntentId: null,
                    AmountMinor: AmountDue.MinorUnits,
                    TipMinor: null,
                    StartedAt: DateTimeOffset.UtcNow,
                    StartIdempotencyKey: startKey.ToString(),
                    CashPortionMinor: _cashPortion is { } cash ? cash.MinorUnits : null,
                    Start: pendingStart,
                    Sale: PricedSale.From(_sale.Builder)));
                try
                {
                    status = await _api.StartAsync(request, startKey, cancellationToken);
                }
                catch (PaymentsApiException rejected) when (rejected.IsRejected)
                {
                    // The server refused the start outright — nothing was
                    // charged, so the attempt is over.
                    ForgetIntent();
                    throw;
                }

                // The intent id is now saved as well, so later recovery can ask about it directly.
                StartAnswered(status);
            }

            // Either branch above leaves a status to start polling from.
            await PollUntilTerminalAsync(status!, cancellationToken);
        }
        catch (OperationCanceledException) when (_cancelRequested)
        {
            // Cancel command running — it reports the outcome.
        }
        catch (OperationCanceledException)
        {
            // The operator left (screen deactivated). Keep the in-flight intent
            // so Charge can re-check it instead of starting a second charge.
            StatusText = "Cancelled.";
            // If no start was saved or answered, there is nothing to re-check and the flag is
            // cleared.
            NeedsPendingCheck = IsUnsettled;
        }
        catch (PaymentsApiException payment)
        {
            // The server answered with an error: a charge that is still
            // unsettled is re-checked before anything is charged again.
            NeedsPendingCheck = IsUnsettled;
            // The server's error body is shown as it came.
            ErrorMessage = payment.Body;
            StatusText = "Payment failed.";
            IsDeclined = true;
        }
        catch (HttpRequestException) when (IsUnsettled)
        {
            // We could not even ask the terminal what happened — the network
            // dropped mid-request, so the charge is in doubt exactly as when an
            // in-flight poll loses its connection. Stripe may well have charged
            // the card; starting another charge could take payment twice.
            NeedsPendingCheck = true;
            ErrorMessage = CheckNeedsNetworkMessage;
            StatusText = "Charge status unknown.";
            IsDeclined = true;
        }
        catch (HttpRequestException sendError)
        {
            // Reached only when nothing is unsettled, since the filtered catch above takes the
            // unsettled case.
            ErrorMessage = $"Couldn't reach the server: {sendError.Message}";
            StatusText = _paymentIntentId is null && _startKey is null
                ? "Payment failed."
                : "Charge status unknown — press Charge to re-check before charging again.";
            IsDeclined = true;
        }
        catch (Exception unexpected)
        {
            // Any other failure is shown as is, and the pending state is left as it was.
            ErrorMessage = unexpected.Message;
            StatusText = "Payment failed.";
            IsDeclined = true;
        }
        finally
        {
            // Runs on every path and re-enables Charge and Back through the
            // NotifyPropertyChangedFor links.
            IsCharging = false;
        }
    }

    /// <summary>
    /// Recovers a charge saved earlier. It first makes sure an intent id is known, then checks the
    /// local database, then the server's lookup, and only then finalizes, drops or polls.
    /// </summary>
    private async Task CheckPendingAsync(CancellationToken cancellationToken)
    {
        StatusText = "Checking the card payment from before the restart…";

        if (_paymentIntentId is null)
        {
            // The start's answer never arrived: re-send it with the same key so
            // the server answers for the same attempt.
            var start = _pending?.Start;
            // Without the saved request or a readable key, the start cannot be repeated as the
            // same attempt, so it is dropped as not charged.
            if (start is null || _startKey is not { } startKey)
            {
                ForgetIntent();
                StatusText = NotChargedMessage;
                return;
            }

            // A start whose answer was lost too long ago is not re-sent: the
            // charge stays saved and is held for a manager to clear.
            if (PendingCardPayment.IsTooOldToResend(_pending!.StartedAt, Clock()))
            {
                // Nothing is cleared here: _pending stays saved, IsResultUnknown blocks Charge,
                // and only ClearUnknown can move on.
                ShowUnknownResult(_pending);
                return;
            }

            PaymentStatusResponse resent;
            try
            {
                // Keeps retrying while the server reports the same key as still being processed.
                resent = await ResendStartAsync(start.ToRequest(), startKey, cancellationToken);
            }
            catch (PaymentsApiException rejected) when (rejected.IsRejected)
            {
                // The server refused the start: nothing was charged, so the
                // attempt is over and a fresh Charge is safe.
                ForgetIntent();
                ErrorMessage = rejected.Body;
                StatusText = NotChargedMessage;
                return;
            }
            catch (Exception error) when (
                error is HttpRequestException
                || error is PaymentsApiException
                || (error is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // The TaskCanceledException branch only covers cases where this screen's token was
                // not cancelled; a cancellation of the screen passes on to ChargeAsync's handlers.
                // The saved start and key are kept for the next try.
                ErrorMessage = CheckNeedsNetworkMessage;
                StatusText = "The earlier card payment hasn't been checked.";
                IsDeclined = true;
                return;
            }

            StartAnswered(resent);
            // Falls through: the intent is now known — run the normal
            // recovery below (already recorded / finalize / poll).
        }

        // Known here either from the saved attempt or from StartAnswered just above.
        var intentId = _paymentIntentId!;

        // A recovered sale may in fact already be recorded: a record answer can
        // be lost after the save committed, leaving the intent on file while the
        // transaction is safely there. Finish that instead of recording twice.
        if (await _context.TransactionPayments.AsNoTracking()
                .AnyAsync(p => p.ProcessorReference == intentId, CancellationToken.None))
        {
            // A local payment row carrying this intent id means an earlier save committed, so the
            // cart is cleared without asking the server.
            AlreadyRecorded(RecoveredChargeMessage);
            return;
        }

        PaymentStatusLookup? lookup;
        try
        {
            // The lookup returns the status together with any transaction the server already holds
            // for this intent.
            lookup = await _api.LookupAsync(intentId, cancellationToken);
        }
        catch (Exception error) when (
            error is HttpRequestException
            || error is PaymentsApiException
            || (error is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Whatever happened while asking, the card may or may not have
            // charged: the charge stays in doubt and the cashier is told the
            // network is the thing to fix.
            ErrorMessage = CheckNeedsNetworkMessage;
            StatusText = "The earlier card payment hasn't been checked.";
            IsDeclined = true;
            return;
        }
        // Only a completed lookup clears the flag; every error path above returns with it still
        // set.
        NeedsPendingCheck = false;

        if (lookup is null)
        {
            // A null lookup means the server has no such intent, which is treated like an attempt
            // that charged nothing.
            ForgetIntent();
            StatusText = NotChargedMessage;
            return;
        }

        // The server already holds a sale recorded for this intent.
        if (lookup.RecordedTransactionId is not null)
        {
            AlreadyRecorded(AlreadyRecordedMessage);
            return;
        }

        var status = lookup.Status;
        // A charged intent is recorded here without polling; FinalizeAsync still refuses if the
        // cart no longer matches the saved attempt.
        if (IsCharged(status))
        {
            await FinalizeAsync(status);
            // IsApproved stays false when FinalizeAsync refused or the save failed, and its own
            // message then stays.
            if (IsApproved)
            {
                StatusText = RecoveredChargeMessage;
            }
            return;
        }

        if (IsFailed(status))
        {
            ForgetIntent();
            StatusText = NotChargedMessage;
            return;
        }

        // Anything still in progress rejoins the ordinary poll with a fresh PollTimeout budget.
        await PollUntilTerminalAsync(status, cancellationToken);
    }

    /// <summary>
    /// Only marks state and logs. _pending and the start key stay saved, so a manager's decision
    /// still has the attempt to work from.
    /// </summary>
    private void ShowUnknownResult(PendingCardPayment pending)
    {
        IsResultUnknown = true;
        ErrorMessage = UnknownResultMessage(pending.AmountMinor, PendingCurrency(pending), pending.StartedAt);
        StatusText = "Card payment result unknown.";
        IsDeclined = true;
        _logger?.LogWarning(
            "Card payment start {StartKey} for {AmountMinor} from {StartedAt:o} has no answer and is too old " +
            "to re-send; held for a manager",
            pending.StartIdempotencyKey,
            pending.AmountMinor,
            pending.StartedAt);
    }

    /// <summary>
    /// Uses the saved request's currency and falls back to the cart's when the attempt was saved
    /// without one.
    /// </summary>
    private string PendingCurrency(PendingCardPayment pending) =>
        pending.Start?.Currency ?? _sale.Builder.Total.Currency.IsoCode;

    [RelayCommand]
    private void ClearUnknown()
    {
        // The saved attempt is required because the approval prompt and the later record both read
        // its amount and currency.
        if (!CanClearUnknown || _pending is not { } pending)
        {
            return;
        }
        // The prompt shows minor units over 100, so 2500 reads 25.00. A null result, which
        // includes having no approval service, means no manager signed off.
        var approver = _managerApproval?.RequestApproval(
            "Clear the unknown card payment of " +
            $"{pending.Start?.Currency?.ToUpperInvariant() ?? _sale.Builder.Total.Currency.IsoCode.ToUpperInvariant()} " +
            $"{pending.AmountMinor / 100m:0.00}.");
        if (approver is not { } managerId)
        {
            StatusText = ManagerNeededMessage;
            return;
        }

        // Kept for CustomerChargedAsync, where it becomes the ManualCardEntry approver and the
        // audit record's approver.
        _clearApprover = managerId;
        // Moves on to the charged or not charged question; CanClearUnknown turns false so the
        // approval is not asked twice.
        IsAskingWhetherCharged = true;
        StatusText = "Was the customer charged? Check the card reader's history or the Stripe dashboard.";
    }

    [RelayCommand]
    private async Task CustomerChargedAsync()
    {
        if (!IsAskingWhetherCharged || _clearApprover is not { } approver || _pending is not { } pending
            // A second press of the same confirmation while its first save is still
            // in flight would record the same charge twice.
            || _completedTransaction is not null)
        {
            return;
        }
        if (!MatchesPending(pending))
        {
            // The card charged, but the cart no longer matches what was charged,
            // so the sale cannot be rebuilt here.
            ErrorMessage = CouldNotRebuildMessage(pending.AmountMinor, pending.Start?.Currency ?? _sale.Builder.Total.Currency.IsoCode);
            StatusText = "Card charged — sale not recorded.";
            return;
        }

        try
        {
            // Records with no processor reference and no card details, since no status was ever
            // received; the tip is whatever the saved attempt last heard, or zero.
            await RecordTransactionAsync(
                processorReference: null,
                tipMinor: pending.TipMinor ?? 0,
                cardBrand: null,
                cardLast4: null,
                entryMethod: null,
                manualEntryApprover: approver,
                cancellationToken: CancellationToken.None);
        }
        catch (Exception saveError)
        {
            // Discards everything this attempt added to the context so the next press rebuilds the
            // sale from scratch; the question stays open for another try.
            _context.ChangeTracker.Clear();
            ErrorMessage = $"The sale wasn't recorded: {saveError.Message}. Try again.";
            return;
        }

        // Logged after the save, so the transaction id exists.
        _logger?.LogWarning(
            "Unknown card payment (start {StartKey}, {AmountMinor}) cleared by manager {ManagerId} as " +
            "CHARGED; sale {TransactionId} recorded manually after an unknown card result, without a " +
            "PaymentIntent",
            pending.StartIdempotencyKey,
            pending.AmountMinor,
            approver,
            _completedTransaction!.Id);
        // The audit row carries the cashier, the approving manager and the formatted receipt
        // number.
        _audit?.Record(
            "card.manual_result",
            _session.CurrentEmployee?.Id,
            approver,
            amountMinor: pending.AmountMinor,
            receiptNumber: ReceiptNumbers.Format(_completedTransaction!.ReceiptNumber),
            transactionId: _completedTransaction.Id);
        // The stored copy is not touched here, because the save above already removed the held
        // sale through CurrentSaleStore.RemoveWithAsync.
        _pending = null;
        _paymentIntentId = null;
        NeedsPendingCheck = false;
        IsAskingWhetherCharged = false;
        IsResultUnknown = false;
        IsDeclined = false;
        ErrorMessage = null;
        StatusText = RecordedManuallyMessage;
        // Done then finds _completedTransaction and moves on to receipt delivery.
        IsApproved = true;
    }

    [RelayCommand]
    private void CustomerNotCharged()
    {
        // Reachable only after ClearUnknown stored an approver and asked the question.
        if (!IsAskingWhetherCharged || _clearApprover is not { } approver)
        {
            return;
        }

        // In place of asking the terminal (which the no-answer path already decided
        // it cannot do): clear the held charge so the cart is free for a fresh attempt.
        _logger?.LogWarning(
            "Unknown card payment (start {StartKey}, {AmountMinor}) cleared by manager {ManagerId} as " +
            "NOT CHARGED; cart unlocked",
            _pending?.StartIdempotencyKey,
            _pending?.AmountMinor,
            approver);
        // Drops both the fields and the stored attempt, so a fresh Charge makes a new start key
        // and a new charge.
        ForgetIntent();

        IsAskingWhetherCharged = false;
        IsResultUnknown = false;
        IsDeclined = false;
        ErrorMessage = null;
        StatusText = ClearedNotChargedMessage;
    }

    /// <summary>
    /// Repeats the start with the same key. An in-progress PaymentsApiException means the first
    /// send is still being handled, so it waits and asks again; any other error, or the error on
    /// the last allowed try, goes up to CheckPendingAsync.
    /// </summary>
    private async Task<PaymentStatusResponse> ResendStartAsync(
        PaymentStartRequest request,
        IdempotencyKey startKey,
        CancellationToken cancellationToken)
    {
        // Counts sends: with InProgressAttempts at 4, tries 1 to 3 may wait and retry, and the
        // fourth try's error propagates.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                return await _api.StartAsync(request, startKey, cancellationToken);
            }
            catch (PaymentsApiException inProgress)
                when (inProgress.IsRequestInProgress && attempt < InProgressAttempts)
            {
                // Uses the server's hint when there is one, otherwise 2 seconds. A hint of 8
                // seconds waits 5 because of the cap; a hint of 1 waits 1.
                var delay = inProgress.RetryAfter ?? TimeSpan.FromSeconds(2);
                // Waits on the screen's token, so leaving during a wait ends recovery with an
                // OperationCanceledException.
                await Task.Delay(
                    delay < InProgressRetryCap ? delay : InProgressRetryCap,
                    cancellationToken);
            }
        }
    }
    /// <summary>
    /// True from the moment a start is saved until ForgetIntent, AlreadyRecorded or a manual
    /// charged decision clears it. While it is true, errors keep NeedsPendingCheck set rather than
    /// allowing a fresh charge.
    /// </summary>
    private bool IsUnsettled => _paymentIntentId is not null || _pending is not null;

    // Keeps the pending charge in the till's saved sale as well as on this
    // screen, so it survives a restart.
    private void SavePending(PendingCardPayment pending)
    {
        // The field is updated even with no store, so this screen can still recover within its own
        // lifetime.
        _pending = pending;
        _currentSale?.SavePendingCard(pending);
    }

    // Records the intent id (and any tip) the server answered with on the saved
    // pending charge.
    private void StartAnswered(PaymentStatusResponse status)
    {
        _paymentIntentId = status.PaymentIntentId;
        if (_pending is { } pending)
        {
            // A zero tip in the answer keeps any tip already saved: a saved 150 survives an answer
            // of 0, while an answer of 200 replaces it.
            SavePending(pending with
            {
                PaymentIntentId = status.PaymentIntentId,
                TipMinor = status.TipAmountMinor > 0 ? status.TipAmountMinor : pending.TipMinor,
            });
        }
    }

    /// <summary>
    /// Whether a recovered card answer is for THIS cart. The till keeps one card
    /// attempt, so a charge started from a different cart would be resumed here;
    /// recording it as if it were this cart would record the wrong sale. A charge
    /// that matches is the one this cart started, money may already have moved,
    /// and finishing it is the whole point of recovery.
    /// </summary>
    private bool MatchesPending(PendingCardPayment pending) =>
        AmountDue.MinorUnits == pending.AmountMinor
        // A pending charge saved without its sale (an older build) predates the
        // check and cannot be told apart from this cart — recover it as before.
        && (pending.Sale is not { } saved || saved.Matches(_sale.Builder));

    /// <summary>
    /// Shared ending for a charge already recorded here or on the server; it clears state without
    /// recording or charging anything.
    /// </summary>
    private void AlreadyRecorded(string message)
    {
        _pending = null;
        _paymentIntentId = null;
        _startKey = null;
        NeedsPendingCheck = false;
        // The sale already exists — nothing here took money this time — so
        // clear the cart before anyone can charge it a second time.
        _sale.OnSaleCompleted();
        // Clears the whole saved sale, pending attempt included, so a restart does not bring the
        // charge back.
        _currentSale?.Clear();
        ErrorMessage = null;
        IsDeclined = false;
        StatusText = message;
        // IsApproved locks Charge and Back. With no _completedTransaction, Done completes the sale
        // and returns to it instead of opening receipt delivery.
        IsApproved = true;
    }

    /// <summary>
    /// Asks for the intent's status every PollInterval until it succeeds, fails, disappears or runs
    /// past the deadline. Every outcome is handled here, so callers only await it.
    /// </summary>
    private async Task PollUntilTerminalAsync(PaymentStatusResponse initial, CancellationToken cancellationToken)
    {
        var status = initial;
        // Computed once on entry: the deadline does not move while polling, but each call gets a
        // full PollTimeout.
        var deadline = DateTimeOffset.UtcNow.Add(PollTimeout);

        while (true)
        {
            // A success is finalized even past the deadline, because the status check comes before
            // the timeout check.
            if (status.Status == "succeeded")
            {
                await FinalizeAsync(status);
                return;
            }

            if (IsFailed(status))
            {
                ErrorMessage = status.LastError ?? status.Status;
                StatusText = status.Status == "canceled" ? "Reader cancelled the charge." : "Card declined.";
                IsDeclined = true;
                // Nothing was charged, so the stored attempt and key are dropped and the next
                // Charge starts fresh.
                ForgetIntent();
                return;
            }

            StatusText = StatusFor(status.Status);

            if (DateTimeOffset.UtcNow >= deadline)
            {
                // On timeout the charge is cancelled on the server; if it succeeded in the
                // meantime, CancelIntentAsync finalizes it instead.
                await CancelIntentAsync(timedOut: true);
                return;
            }

            await Task.Delay(PollInterval, cancellationToken);
            // The intent id was set before polling began, either by StartAnswered or from the
            // saved attempt.
            var next = await _api.GetStatusAsync(_paymentIntentId!, cancellationToken);
            if (next is null)
            {
                // A null answer means the server no longer has the intent, and the attempt is
                // dropped.
                ErrorMessage = "Lost the PaymentIntent.";
                StatusText = "Payment failed.";
                IsDeclined = true;
                ForgetIntent();
                return;
            }

            status = next;
        }
    }

    /// <summary>
    /// Turns a succeeded status into a recorded sale at most once per screen.
    /// </summary>
    private async Task FinalizeAsync(PaymentStatusResponse succeeded)
    {
        if (_completedTransaction is not null)
        {
            // The sale is already recorded: never record it a second time.
            StatusText = "Approved.";
            IsApproved = true;
            return;
        }

        // Re-check that the pending charge is still what we think we are
        // finalizing before writing anything, so this card's status cannot be
        // attached to another sale.
        if (_pending is { } pending && !MatchesPending(pending))
        {
            // The charge is kept unsettled, not dropped, because money moved. _succeededStatus is
            // not set, so the next Charge runs recovery rather than a save retry.
            NeedsPendingCheck = true;
            ErrorMessage = CouldNotRebuildMessage(succeeded.AmountMinor, succeeded.Currency);
            StatusText = "Card charged — sale not recorded.";
            IsDeclined = true;
            return;
        }

        // Set before the save so that, if the save fails, Charge retries only the save and the
        // cancel paths refuse to walk away.
        _succeededStatus = succeeded;
        try
        {
            // Passes CancellationToken.None: once money has moved, leaving the screen must not
            // abort the write.
            await RecordTransactionAsync(
                processorReference: succeeded.PaymentIntentId,
                tipMinor: succeeded.TipAmountMinor,
                cardBrand: succeeded.CardBrand,
                cardLast4: succeeded.CardLast4,
                entryMethod: succeeded.EntryMethod,
                cancellationToken: CancellationToken.None);
        }
        catch (Exception saveError)
        {
            // The card was charged but the sale was not recorded — say so
            // plainly and retry the save, never the charge.
            _context.ChangeTracker.Clear();
            ErrorMessage = $"The card was charged but the sale wasn't recorded: {saveError.Message}. " +
                           "Press Charge to retry recording — the card will not be charged again.";
            StatusText = "Charge captured — sale not recorded.";
            IsDeclined = true;
            return;
        }

        StatusText = "Approved.";
        IsDeclined = false;
        ErrorMessage = null;
        IsApproved = true;
    }

    /// <summary>
    /// Records the sale, its payments, stock and sync entry. The manual-entry path is
    /// the one way a sale is recorded without a PaymentIntent, so that absence leaves
    /// evidence: the approver's id rides on <paramref name="manualEntryApprover"/> and
    /// becomes a <see cref="ManualCardEntry"/> row for the card payment. Null for every
    /// ordinary card sale.
    /// </summary>
    private async Task RecordTransactionAsync(
        string? processorReference,
        long tipMinor,
        string? cardBrand,
        string? cardLast4,
        string? entryMethod,
        CancellationToken cancellationToken,
        EmployeeId? manualEntryApprover = null)
    {
        // The cash row and the card row written here both use this status.
        const string PaymentStatus = "Captured";

        var receiptNumber = await LocalNumbers.NextReceiptNumberAsync(
            _context, _session.CurrentTerminal, cancellationToken);
        // Each recording attempt builds a new transaction with its own key and time; only the card
        // row reuses the start key.
        var idempotency = IdempotencyKey.New();
        var clientRecordedAt = DateTimeOffset.UtcNow;
        var currency = _sale.Builder.Total.Currency;
        // A zero tip is recorded as no tip at all.
        Money? tip = tipMinor > 0 ? new Money(tipMinor, currency) : null;

        var transaction = _sale.Builder.Build(new SaleCompletionContext
        {
            MerchantId = _session.CurrentMerchant.Id,
            LocationId = _session.CurrentLocation.Id,
            TerminalId = _session.CurrentTerminal.Id,
            EmployeeId = _session.CurrentEmployee.Id,
            ShiftId = _session.CurrentShift?.Id,
            CustomerId = _sale.Customer?.Id,
            ReceiptNumber = receiptNumber,
            ClientRecordedAt = clientRecordedAt,
            IdempotencyKey = idempotency,
            IsTrainingMode = _session.IsTrainingMode,
            Tip = tip,
        });

        // Every sale stores the override extras, whatever the tender: a
        // price-overridden line on a card sale keeps its reason trail.
        var saleExtras = SaleLineExtra.From(_sale.Builder, transaction);
        _context.SaleLineExtras.AddRange(saleExtras);

        // Money.Zero keeps the arithmetic below in one currency when there is no cash part.
        var cashPortion = _cashPortion ?? Money.Zero(currency);
        var exchangeApplied = _sale.ExchangeApplied;
        var storedValueApplied = _sale.StoredValueApplied;
        var exchange = _sale.Exchange;
        // A pending exchange is settled against the new transaction before the payments are added.
        if (exchange is not null)
        {
            await exchange.SettleAsync(transaction, exchangeApplied, _context, clientRecordedAt, cancellationToken);
        }

        // The stored value rows are returned because the sync request needs them by payment id.
        var storedValue = StoredValueTenders.AddPayments(transaction, _sale.Held, _context, clientRecordedAt);

        if (cashPortion.MinorUnits > 0)
        {
            transaction.Payments.Add(new TransactionPayment
            {
                Id = TransactionPaymentId.New(),
                TransactionId = transaction.Id,
                TenderType = TenderType.Cash,
                Amount = cashPortion,
                Status = PaymentStatus,
                IdempotencyKey = IdempotencyKey.New(),
                RecordedAt = clientRecordedAt,
            });
        }

        // The card row takes what is left: a 5000 total with 2000 in cash, 500 in exchange credit
        // and no stored value records 2500 on the card. Entry method text is parsed
        // case-insensitively, and null or unrecognised text becomes Unknown, as on the manual
        // path.
        var cardPayment = new TransactionPayment
        {
            Id = TransactionPaymentId.New(),
            TransactionId = transaction.Id,
            TenderType = TenderType.Card,
            Amount = transaction.Total - cashPortion - exchangeApplied - storedValueApplied,
            Status = PaymentStatus,
            ProcessorReference = processorReference,
            CardBrandSnapshot = cardBrand,
            CardLast4Snapshot = cardLast4,
            CardEntryMethod = Enum.TryParse<CardEntryMethod>(entryMethod, true, out var parsedEntry)
                ? parsedEntry
                : CardEntryMethod.Unknown,
            IdempotencyKey = _startKey ?? IdempotencyKey.New(),
            RecordedAt = clientRecordedAt,
        };
        transaction.Payments.Add(cardPayment);

        // The sync envelope needs the approving manager per payment, keyed per
        // payment id. A normal card sale gets no entry here — it carries a
        // PaymentIntent and no ManualCardEntry row at all.
        var manualEntries = new Dictionary<TransactionPaymentId, EmployeeId>();
        if (manualEntryApprover is { } approver)
        {
            manualEntries[cardPayment.Id] = approver;
            _context.ManualCardEntries.Add(new ManualCardEntry
            {
                TransactionPaymentId = cardPayment.Id,
                TransactionId = transaction.Id,
                ApprovedByEmployeeId = approver,
            });
        }

        // The sync entry holds the full server request and reuses the transaction's idempotency
        // key. ToDictionary throws if the extras or stored value rows repeat an id.
        var outboxEntry = new OutboxEntry
        {
            Id = SyncOutboxId.New(),
            EntityType = "Transaction",
            EntityId = transaction.Id.Value.ToByteArray(),
            Operation = "Create",
            Endpoint = "/api/v1/transactions",
            Method = "POST",
            Payload = OutboxJson.Serialize(
                TransactionSyncMapper.ToRequest(
                    transaction,
                    manualEntries,
                    saleExtras.ToDictionary(e => e.LineItemId),
                    storedValue.ToDictionary(s => s.PaymentId))),
            IdempotencyKey = transaction.IdempotencyKey,
            Status = OutboxStatus.Pending,
            CreatedAt = clientRecordedAt,
            NextAttemptAt = clientRecordedAt,
            Priority = 0,
            SequenceNumber = await LocalNumbers.NextOutboxSequenceAsync(_context, cancellationToken),
        };

        // The additions, the stock update and the removal of the held sale all go into the single
        // SaveChangesAsync below, so the callers' catch can discard them together.
        _context.Transactions.Add(transaction);
        _context.OutboxEntries.Add(outboxEntry);
        await LocalStock.ApplySaleAsync(_context, transaction, cancellationToken);
        // An approved card sale clears the till's held card slate with it.
        await CurrentSaleStore.RemoveWithAsync(_context, cancellationToken);
        // Uses the caller's token, which both callers pass as CancellationToken.None.
        await _context.SaveChangesAsync(cancellationToken);
        // Saved: only now may a later attempt treat the charge as recorded.
        _completedTransaction = transaction;
    }

    /// <summary>
    /// After a recorded sale, opens receipt delivery; otherwise completes the sale and returns to
    /// the sale screen.
    /// </summary>
    [RelayCommand]
    private void Done()
    {
        if (_completedTransaction is { } transaction)
        {
            _navigation.NavigateToInstance(_deliveryFactory(_sale, transaction));
            return;
        }

        _sale.OnSaleCompleted();
        _navigation.NavigateToInstance(_sale);
    }

    [RelayCommand]
    private async Task CancelChargeAsync()
    {
        // Once a charge has succeeded there is nothing to cancel; the save has to be finished
        // instead.
        if (!CanCancelCharge || _succeededStatus is not null)
        {
            return;
        }

        // The flag is set before the token is cancelled so ChargeAsync treats the resulting
        // exception as this command's and leaves the messages to it.
        _cancelRequested = true;
        _pollCts?.Cancel();
        await CancelIntentAsync(timedOut: false);
    }

    [RelayCommand]
    private async Task CancelAsync()
    {
        // Disabled while a charge or cancel is running and after approval.
        if (!CanGoBack)
        {
            return;
        }

        if (_succeededStatus is not null)
        {
            // A charge that went through is never abandoned — the sale stays
            // captured locally and the cashier retries recording (Charge).
            ErrorMessage = "The card was charged. Press Charge to record the sale before leaving.";
            return;
        }

        if (NeedsPendingCheck)
        {
            // Leave the unsettled charge saved for a later re-check rather than
            // cancelling it from here.
            _pollCts?.Cancel();
            _navigation.NavigateToInstance(_sale);
            return;
        }

        // A known intent that is not owed a check is cancelled on the server first, and the screen
        // is left only if that cancel dropped it.
        if (_paymentIntentId is not null)
        {
            await CancelIntentAsync(timedOut: false);
            // A remaining intent means the cancel was not confirmed; approval means the charge had
            // already succeeded and was finalized instead. Either way the cashier stays here.
            if (_paymentIntentId is not null || IsApproved)
            {
                return;
            }
        }

        _pollCts?.Cancel();
        _navigation.NavigateToInstance(_sale);
    }

    /// <summary>
    /// Cancels the charge on the server and reconciles the answer; used by the cancel button, by
    /// going back and by the poll timeout.
    /// </summary>
    private async Task CancelIntentAsync(bool timedOut)
    {
        if (_succeededStatus is not null || _completedTransaction is not null)
        {
            // Too late — the card charged (even if Finalize is failing while we
            // poll): never walk away from a captured charge; the retry path
            // recorded the sale or will retry it.
            return;
        }

        // No intent id ever came back from the server, so there is nothing to
        // cancel by id: keep any saved start for a re-check and point the
        // cashier at the reader.
        if (_paymentIntentId is not { } intentId)
        {
            // A start may still be in flight with no id yet, so the saved attempt is kept for a
            // later re-check.
            NeedsPendingCheck = _pending is not null;
            StatusText = "Cancelled.";
            if (_startKey is not null)
            {
                ErrorMessage = "If the reader still shows the amount, cancel it on the reader.";
            }
            return;
        }
        IsCancelling = true;
        StatusText = "Cancelling on the reader…";

        try
        {
            // A fresh key for each cancel request, and CancellationToken.None so the already
            // cancelled poll token cannot abort it.
            var result = await _api.CancelAsync(intentId, IdempotencyKey.New(), CancellationToken.None);
            // The server reports that the charge finished before the cancel landed.
            if (result.Outcome == PaymentCancelOutcome.AlreadySucceeded)
            {
                var succeeded = result.Status;
                if (succeeded?.Status == "succeeded")
                {
                    // The charge went through while the cancel was in flight:
                    // never abandon a captured charge — finish it.
                    await FinalizeAsync(succeeded);
                }
                else
                {
                    ErrorMessage = $"The server couldn't cancel the charge " +
                                   $"({result.Status?.Status ?? "unknown state"}). " +
                                   "Check the reader, then press Charge to re-check.";
                    StatusText = "Charge status unknown.";
                    IsDeclined = true;
                }
                return;
            }

            // Any other outcome counts as cancelled, so the attempt is dropped and a new Charge
            // starts over.
            ForgetIntent();
            ErrorMessage = timedOut ? "Reader timed out without a response." : null;
            StatusText = timedOut ? "Payment timed out — charge cancelled." : "Charge cancelled.";
            IsDeclined = true;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or PaymentsApiException)
        {
            // The server could not confirm the cancel (offline, timeout,
            // 409). The reader may still show the charge: keep the intent so
            // Charge re-checks it instead of starting a second charge.
            NeedsPendingCheck = true;
            ErrorMessage = "Couldn't confirm the cancel (" + error.Message +
                           "). Check the reader, then press Charge to re-check the payment before trying again.";
            StatusText = "Cancel status unknown — check the reader.";
            IsDeclined = true;
        }
        finally
        {
            IsCancelling = false;
        }
    }

    /// <summary>
    /// Ends an attempt for good by clearing the fields, the key, the check flag and the stored copy
    /// together. _succeededStatus and _completedTransaction are left untouched.
    /// </summary>
    private void ForgetIntent()
    {
        _pending = null;
        _paymentIntentId = null;
        _startKey = null;
        NeedsPendingCheck = false;
        _currentSale?.ClearPendingCard();
    }

    private static bool IsCharged(PaymentStatusResponse status) =>
        status.Status == "succeeded";

    /// <summary>
    /// requires_payment_method on its own is the normal waiting state; only with a last error does
    /// it mean the card was declined.
    /// </summary>
    private static bool IsFailed(PaymentStatusResponse status) =>
        status.Status == "canceled"
        || (status.Status == "requires_payment_method" && status.LastError is not null);

    /// <summary>
    /// Maps in-progress statuses to cashier text; any other status is shown as it came.
    /// </summary>
    private static string StatusFor(string stripeStatus) => stripeStatus switch
    {
        "requires_payment_method" => "Present card on the reader.",
        "requires_confirmation" => "Waiting for reader…",
        "requires_action" => "Tap, insert, or swipe card on the reader.",
        "processing" => "Authorizing…",
        "requires_capture" => "Capturing…",
        _ => $"Status: {stripeStatus}",
    };
}
