/*
 * Drives the last step of a refund at the till. UpdateSplit divides the refund total between the
 * card, cash and one stored-value tender. BuildAsync applies the employee's refund limit, which
 * may mean asking a manager, and builds the refund. CompleteAsync sends any card part to the
 * server first, then saves the refund with its stock, stored-value, outbox and audit records.
 * While a card outcome is unknown, _pendingCardRefund keeps the built refund and its request, so
 * the next attempt resends the same request. After completion, _completedRefund and _drawerPending
 * drive printing, email, drawer opening and retries, while ExchangeAsync hands a refund without
 * payments to the sale screen as credit.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Receipts;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Primitives.Ids;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Application.Identity;
using Belrorel.Pos.Application.Refunds;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Refunds;
using TransactionPayment = Belrorel.Pos.Domain.Sales.TransactionPayment;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>Confirms issuing a refund: applies the employee's refund limit (may wait for a manager),
/// records the refund as part of the unit of work, and returns to the sale.</summary>
public partial class RefundCompletionViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the refund total, the original sale, the reason code and note, and the builder that
    /// BuildAsync turns into a refund.
    /// </summary>
    private readonly RefundBuildingViewModel _building;
    private readonly ClientDbContext _context;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;
    private readonly ManagerOverrideService _overrideService;
    private readonly IRefundsApiClient _refunds;
    private readonly IPrinterService? _printer;
    private readonly StoreReceiptTextStore? _storeText;

    // Set when the refund is issued, so the operator can reprint it if the printer was unavailable.
    private Refund? _completedRefund;
    /// <summary>
    /// The training flag as it was at completion, so a later reprint or email renders the receipt
    /// the same way even if the session's mode changes.
    /// </summary>
    private bool _completedTraining;
    /// <summary>
    /// True while the cash part still has to come out of a drawer that hasn't opened. CompleteAsync
    /// sets it, and it is cleared once the printer reports the drawer opened.
    /// </summary>
    private bool _drawerPending;
    // A card refund whose outcome the server hasn't confirmed. Kept so retrying can never refund the card twice.
    private (Refund Refund, RefundSyncRequest Request)? _pendingCardRefund;

    /// <summary>
    /// Records the drawer opening against the completed refund's number and id. When no audit log
    /// was supplied it records nothing. Callers run it only after the printer reports the drawer
    /// actually opened.
    /// </summary>
    private void AuditDrawerOpened() => _audit?.Record(
        "drawer.opened", _session.CurrentEmployee?.Id,
        null, null, null,
        _completedRefund is null ? null : ReceiptNumbers.Format(_completedRefund.RefundNumber),
        null,
        _completedRefund?.Id,
        new Dictionary<string, object?> { ["cause"] = "cash_refund" });

    private readonly TillAuditLog? _audit;

    // Where each gift card being refunded came from when the sale was on one (converted-gift-card
    // path): the card and its last4, used to loop the money back onto the card it came from rather
    // than offering a fresh card number.
    public (string GiftCardId, string Last4)? GiftCardSource { get; }
    /// <summary>
    /// The total in minor units must be above zero and no more than 200000, and the session must
    /// not be in training. For example, a total of 250000 hides the gift-card choice.
    /// </summary>
    public bool CanRefundToGiftCard
        => !_session.IsTrainingMode && _building.Builder.Total.MinorUnits is > 0 and <= GiftCardLines.MaxLoadMinor;

    /// <summary>
    /// When the sale was paid on a gift card, only its masked last4 is shown, because the money
    /// returns to that card.
    /// </summary>
    public string GiftCardOptionText
        => GiftCardSource is var (_, last4) ? $"Back to gift card {GiftCardCodes.Mask(last4)}" : "Onto a gift card";

    /// <summary>
    /// Store credit goes onto the sale's customer, so a sale without one has none; training
    /// refunds no stored value.
    /// </summary>
    public bool CanRefundToStoreCredit
        => !_session.IsTrainingMode && _building.OriginalTransaction.CustomerId is not null;

    public string StoreCreditOptionText
        => _building.OriginalTransaction.Customer?.DisplayName is { } name
            ? $"To {name}'s store credit" : "To the customer's store credit";

    /// <summary>
    /// Gives a reason only outside training, where a missing customer is what blocks store credit;
    /// in training it returns null.
    /// </summary>
    public string? StoreCreditUnavailableText
        => !_session.IsTrainingMode && !CanRefundToStoreCredit
            ? "Store credit needs a customer: this sale had none." : null;

    /// <summary>
    /// When this is false, cash is the only way back, because RefundToCash is true whenever none of
    /// the other three flags is set.
    /// </summary>
    public bool HasRefundChoices => CanRefundToCard || CanRefundToGiftCard || CanRefundToStoreCredit;

    /// <summary>
    /// Set only by UpdateSplit, and either zero or the whole refund total.
    /// </summary>
    public Money StoredValueAmount { get; private set; }

    // The original sale's paid tender, to find the gift card it was paid on.
    private static (string GiftCardId, string Last4)? FindGiftCardSource(ClientDbContext db, Belrorel.Pos.Domain.Sales.Transaction original)
    {
        // Only the first gift-card payment of the original sale is used, so a sale split over two
        // gift cards maps back to the first one.
        var paid = original.Payments.FirstOrDefault(p => p.TenderType == TenderType.GiftCard);
        if (paid is null) return null;
        // The stored-value row is matched by the payment id's string form. If no row matches,
        // last4 is null but the card id is still returned.
        var last4 = db.StoredValuePayments.AsNoTracking()
            .Where(s => s.PaymentId == paid.Id.ToString()).Select(s => s.Last4).FirstOrDefault();
        return (paid.GiftCardId!.Value.ToString(), last4);
    }

    /// <summary>
    /// Filled once by the constructor from the builder total; the default is only seen before that.
    /// </summary>
    [ObservableProperty] private string _totalText = "$0.00";
    [ObservableProperty] private string _confirmationText = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isCompleted;
    [ObservableProperty] private string _cardAmountText = string.Empty;
    [ObservableProperty] private string _cashAmountText = string.Empty;
    [ObservableProperty] private bool _hasCashPart = true;
    /// <summary>
    /// PrintStatus carries the success text and PrintError the failure text. CanRetryPrint enables
    /// the retry command, and IsPrinting stops a second print from starting while one runs.
    /// </summary>
    [ObservableProperty] private string? _printStatus;
    [ObservableProperty] private string? _printError;
    [ObservableProperty] private bool _canRetryPrint;
    [ObservableProperty] private bool _isPrinting;
    [ObservableProperty] private string _emailAddress = string.Empty;
    [ObservableProperty] private string? _emailStatus;
    /// <summary>
    /// The three tender flags exclude each other through their change handlers. Each one also
    /// raises a change for RefundToCash, which is derived from all three.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(RefundToCash))]
    [ObservableProperty]
    private bool _refundToCard;

    [NotifyPropertyChangedFor(nameof(RefundToCash))]
    [ObservableProperty]
    private bool _refundToGiftCard;

    [NotifyPropertyChangedFor(nameof(RefundToCash))]
    [ObservableProperty]
    private bool _refundToStoreCredit;

    /// <summary>
    /// Optional. Without it, a refund onto a gift card with no known source card is refused,
    /// because there is no way to ask for a number.
    /// </summary>
    private readonly IEntryPrompt? _entryPrompt;
    /// <summary>
    /// The normalized card number that was entered or generated. Once set, a retry does not ask
    /// again, and the same number feeds Last4, the receipt text and the server's UseCard target.
    /// </summary>
    private string? _giftCardCode;

    /// <summary>
    /// The printer, store text, audit log and entry prompt are optional. Each null turns off only
    /// its own feature: printing and the drawer, store text, drawer audit, or gift-card number
    /// entry.
    /// </summary>
    public RefundCompletionViewModel(
        RefundBuildingViewModel building,
        ClientDbContext context,
        SessionState session,
        NavigationService navigation,
        ManagerOverrideService overrideService,
        IRefundsApiClient refunds,
        CardRefundSource? cardSource,
        IPrinterService? printer = null,
        StoreReceiptTextStore? storeText = null,
        TillAuditLog? audit = null,
        IEntryPrompt? entryPrompt = null)
    {
        _entryPrompt = entryPrompt;
        _audit = audit;
        _printer = printer;
        _storeText = storeText;
        _building = building;
        _context = context;
        _session = session;
        _navigation = navigation;
        _overrideService = overrideService;
        _refunds = refunds;
        // No card refund in training mode — training never reaches a real processor.
        CardSource = session.IsTrainingMode ? null : cardSource;
        // Reads the database right away, so the gift-card wording and targets are known before the
        // first UpdateSplit; in training no source is looked up.
        GiftCardSource = session.IsTrainingMode ? null : FindGiftCardSource(context, building.OriginalTransaction);
        TotalText = building.Builder.Total.ToString();
        // The card is preselected whenever there is a card source (never in training), and its
        // change handler clears the other flags and recomputes the split.
        RefundToCard = CardSource is not null;
        EmailAddress = building.OriginalTransaction.Customer?.Email ?? string.Empty;
        // Needed when no card source was passed: RefundToCard stays false, its handler never
        // fires, and without this call the amounts would stay empty.
        UpdateSplit();
    }

    /// <summary>Where the money goes back, when the sale was paid with a card. Null when it can't
    /// be refunded onto the customer's card (cash or gift card sale, no matching payment on file).</summary>
    public CardRefundSource? CardSource { get; }

    public bool CanRefundToCard => CardSource is not null;

    public string CardOptionText => CardSource is not null ? $"Back to {CardSource.Label}" : string.Empty;

    /// <summary>
    /// Setting it to true clears the other three flags. Setting it to false does nothing, since
    /// cash is simply whatever is not sent elsewhere.
    /// </summary>
    public bool RefundToCash
    {
        get => !RefundToCard && !RefundToGiftCard && !RefundToStoreCredit;
        set { if (value) { RefundToCard = false; RefundToGiftCard = false; RefundToStoreCredit = false; } }
    }

    public Money CardAmount { get; private set; }
    public Money CashAmount { get; private set; }

    /// <summary>
    /// Clearing the other two flags runs their own handlers too, so UpdateSplit may run several
    /// times; the last run always sees the final flags.
    /// </summary>
    partial void OnRefundToCardChanged(bool value)
    {
        if (value) { RefundToGiftCard = false; RefundToStoreCredit = false; }
        UpdateSplit();
    }

    partial void OnRefundToGiftCardChanged(bool value)
    {
        if (value) { RefundToCard = false; RefundToStoreCredit = false; }
        UpdateSplit();
    }

    partial void OnRefundToStoreCreditChanged(bool value)
    {
        if (value) { RefundToCard = false; RefundToGiftCard = false; }
        UpdateSplit();
    }

    // How much of the total goes back onto the card (up to what's left of that sale on the card:
    // never more than the original card payment, never more than an earlier return already used),
    // and the rest — anything over that authorization — in cash.
    private void UpdateSplit()
    {
        // Worked example: a total of 5000 with 3000 left on the card and card chosen gives card
        // 3000, stored value 0 and cash 2000. With a gift card chosen instead, stored value is
        // 5000 and cash is 0.
        var total = _building.Builder.Total;
        var card = RefundToCard && CardSource is not null
            ? Math.Min(total.MinorUnits, CardSource.Remaining.MinorUnits) : 0;
        // A gift card or store credit takes the whole refund — no partial amounts here.
        var storedValue = RefundToGiftCard || RefundToStoreCredit ? total.MinorUnits : 0;
        CardAmount = new Money(card, total.Currency);
        StoredValueAmount = new Money(storedValue, total.Currency);
        CashAmount = new Money(total.MinorUnits - card - storedValue, total.Currency);
        CardAmountText = CardAmount.ToString();
        CashAmountText = CashAmount.ToString();
        // Drives whether the cash line is shown, and it is false whenever a stored-value tender
        // takes the whole total.
        HasCashPart = CashAmount.MinorUnits > 0;
    }

    [RelayCommand]
    private async Task CompleteAsync()
    {
        // Stops a double tap from submitting twice, and stops a finished refund from being issued
        // again.
        if (IsBusy || IsCompleted)
        {
            return;
        }

        // Putting money back onto a card needs the number read, the same as a sale taken missing
        // one — and, like it, the whole return waits for it.
        if (RefundToGiftCard && GiftCardSource is null && _giftCardCode is null)
        {
            if (_entryPrompt is null) { ErrorMessage = "Gift cards aren't available on this till."; return; }
            // The validator accepts an empty entry but rejects any typed code that
            // GiftCardCodes.Normalize cannot accept.
            var entry = _entryPrompt.Ask(new EntryRequest(
                "Refund onto a gift card",
                "Scan or type the card number. Leave it empty to make a new card number.",
                false,
                "Price",
                null,
                false,
                false,
                true,
                "Card number",
                false,
                "Use this card",
                r => r.Code is { } code && GiftCardCodes.Normalize(code) is null
                    ? "A gift card number is 8 to 32 letters and digits." : null,
                null,
                40));
            // A null entry means the operator cancelled, so nothing is built and no state changes.
            if (entry is null) return;
            // An empty entry makes a new card number, and a typed one is stored in its normalized
            // form.
            _giftCardCode = entry.Code is null ? GiftCardCodes.Generate() : GiftCardCodes.Normalize(entry.Code);
        }

        // From here IsBusy blocks re-entry. The finally clears it on every exit, including the
        // early returns below.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            Refund refund;
            // If the operator has moved the whole refund off the card since then, CardAmount is
            // zero, so a new refund is built and the card step is skipped.
            if (CardAmount.MinorUnits > 0 && _pendingCardRefund is (var saved, _))
            {
                // Retrying the same round trip: the same request is sent again, so the server
                // answers it again instead of refunding the card a second time.
                refund = saved;
            }
            else
            {
                var result = await BuildAsync();
                if (result is null) return; // waiting for a manager — they'll retry
                refund = result;
            }

            // Stays Pending unless the server has already recorded the refund, and it decides how
            // the outbox entry below is stored.
            OutboxStatus refundStatus = OutboxStatus.Pending;
            if (CardAmount.MinorUnits > 0)
            {
                // The saved request is reused so the same idempotency key reaches the server
                // again.
                var sync = _pendingCardRefund?.Request
                    ?? RefundSyncMapper.ToRequest(refund, WireExtras(refund));
                // Stored before the call, so an exception thrown by SubmitAsync also leaves the
                // attempt ready to resend.
                _pendingCardRefund = (refund, sync);
                var outcome = await _refunds.SubmitAsync(sync, CancellationToken.None);
                switch (outcome)
                {
                    // The card legs take the server's status and reference, and the refund is
                    // marked synced, so its outbox entry is stored as already done.
                    case RefundSubmitResult.Recorded recorded:
                        ApplyServerPayments(refund, recorded.Response);
                        refund.ServerRecordedAt = recorded.Response.ServerRecordedAt;
                        refund.SyncStatus = Belrorel.Pos.Domain.Common.SyncStatus.Synced;
                        refundStatus = OutboxStatus.Synced;
                        _pendingCardRefund = null;
                        break;
                    // Clears the saved attempt, so the next try builds a new refund with a new
                    // number and key. Nothing has been saved on the till.
                    case RefundSubmitResult.Rejected rejected:
                        _pendingCardRefund = null;
                        ErrorMessage = RejectionMessage(rejected);
                        return;
                    // Keeps the saved attempt and returns before anything is saved, so stock,
                    // outbox and receipts wait until a retry gets an answer.
                    case RefundSubmitResult.Unknown unknown:
                        // Outcome not known — retrying the same attempt is safe because the server deduplicates.
                        ErrorMessage = $"{unknown.Message} The card may not have been refunded yet. "
                            + "Try again (it won't refund twice) before refunding in cash.";
                        return;
                }
            }

            var now = DateTimeOffset.UtcNow;
            // The records added below are committed by the single SaveChangesAsync that follows
            // them.
            _context.Refunds.Add(refund);
            _context.RefundExtras.Add(new RefundExtra
            {
                RefundId = refund.Id,
                ReasonCode = _building.ReasonCode,
                IsTrainingMode = _session.IsTrainingMode,
            });
            // Adds one row per gift-card or store-credit leg. The card id is set only when the
            // sale was paid on that card; otherwise Last4 comes from the entered or generated
            // number.
            foreach (var leg in refund.Payments.Where(p => p.TenderType is TenderType.GiftCard or TenderType.StoreCredit))
                _context.StoredValuePayments.Add(new StoredValuePayment
                {
                    PaymentId = leg.Id.ToString(), OwnerId = refund.Id.ToString(),
                    Kind = leg.TenderType == TenderType.GiftCard ? "GiftCard" : "StoreCredit",
                    GiftCardId = leg.TenderType == TenderType.GiftCard ? GiftCardSource?.GiftCardId : null,
                    Last4 = leg.TenderType == TenderType.GiftCard ? GiftCardSource?.Last4 ?? GiftCardCodes.Last4(_giftCardCode) : null,
                });
            // Returned stock goes back up now.
            await LocalStock.ApplyRefundAsync(_context, refund);
            // When the server already recorded the refund, the entry is stored as Synced with
            // SyncedAt set and no next attempt. Otherwise it is Pending and due now. The payload
            // is mapped after the server's card statuses have been applied, and it carries the
            // refund's own idempotency key.
            _context.OutboxEntries.Add(new OutboxEntry
            {
                Id = SyncOutboxId.New(),
                EntityType = "Refund",
                EntityId = refund.Id.Value.ToByteArray(),
                Operation = "Create",
                Endpoint = "/api/v1/refunds",
                Method = "POST",
                Payload = OutboxJson.Serialize(RefundSyncMapper.ToRequest(refund, WireExtras(refund))),
                IdempotencyKey = refund.IdempotencyKey,
                Status = refundStatus,
                CreatedAt = now,
                NextAttemptAt = refundStatus == OutboxStatus.Pending ? now : null,
                SyncedAt = refundStatus == OutboxStatus.Synced ? now : null,
                Priority = 0,
                SequenceNumber = await LocalNumbers.NextOutboxSequenceAsync(_context),
            });
            TillAuditLog.AddOnce(_context, TillAuditLog.RefundIssuedEvent(refund, _building.ReasonCode, _session.IsTrainingMode));
            await _context.SaveChangesAsync();

            // Describe reads the current split, which CompleteAsync has not changed since the
            // refund was built.
            ConfirmationText = $"Refund #{ReceiptNumbers.Format(refund.RefundNumber)} issued — {Describe()}.";
            IsCompleted = true;
            // Enables printing, reprinting and email, which all return at once while this is null.
            _completedRefund = refund;
            _completedTraining = _session.IsTrainingMode;
            // Only when there is cash to hand back — a card or gift-card refund needs no drawer.
            _drawerPending = _printer is { Settings.OpenDrawerOnCash: true }
                             && CashAmount.MinorUnits > 0
                             && !_session.IsTrainingMode;
        }
        catch (Exception ex)
        {
            // The refund is not marked complete. If a card submit was already under way, the saved
            // attempt stays so a retry resends it. Whatever a failed save left tracked is dropped,
            // so a retry does not save it twice.
            _context.ChangeTracker.Clear();
            ErrorMessage = $"Could not complete refund: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after the finally, so IsBusy is already clear. Auto-print opens the drawer together
        // with the receipt; otherwise the drawer is opened on its own when cash is due.
        if (IsCompleted && _printer is not null)
        {
            if (_printer.Settings.AutoPrint) await PrintRefundReceiptAsync();
            else if (_drawerPending) await OpenDrawerAsync();
        }
    }

    [RelayCommand]
    private async Task PrintRefundReceiptAsync()
    {
        // Guards against printing before completion, without a printer, or while a print is still
        // running.
        if (_printer is null || _completedRefund is null || IsPrinting) return;
        IsPrinting = true;
        PrintError = null;
        try
        {
            var doc = RenderReceipt(_completedRefund);
            // Only the cash part opens the drawer — a card-only refund never touches it. The
            // outcome is checked: a drawer that didn't open is reported as such, not claimed.
            var openDrawer = _drawerPending;
            // The drawer is asked for only while cash is still pending, so a reprint after the
            // drawer opened never opens it again.
            var result = await _printer.PrintReceiptAsync(doc, openDrawer: openDrawer);
            // The drawer can report opening even when the receipt failed, so this is checked
            // before the print result.
            if (result.DrawerOpened) { _drawerPending = false; AuditDrawerOpened(); }
            if (result.IsSuccess)
            {
                if (openDrawer) _drawerPending = false;
                CanRetryPrint = false;
                // An unconfigured printer still succeeds by writing the receipt to a file, and the
                // message says so.
                PrintStatus = _printer.Settings.IsConfigured
                    ? "Refund receipt printed."
                    : "No printer set up: refund receipt saved to a file.";
            }
            else
            {
                CanRetryPrint = true;
                // The drawer is mentioned only while it is still pending, which tells the operator
                // the cash hasn't come out.
                PrintError = _drawerPending
                    ? $"The refund receipt didn't print and the drawer didn't open: {result.ErrorMessage}"
                    : $"The refund receipt didn't print: {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            // An exception leaves _drawerPending unchanged, so a retry still asks for the drawer
            // if it is due.
            CanRetryPrint = true;
            PrintError = $"The refund receipt didn't print: {ex.Message}";
        }
        finally
        {
            IsPrinting = false;
        }
    }

    /// <summary>Render a refund receipt from live context (for reprint / email — no snapshot yet).</summary>
    private ReceiptDocument RenderReceipt(Refund refund)
    {
        // The receipt shows the original sale's receipt number and the training flag captured at
        // completion. Its stored-value rows are read from the database by refund id, so this only
        // finds them after the save.
        var orig = _building.OriginalTransaction;
        return ReceiptRenderer.RenderRefund(
            refund,
            originalReceiptNumber: orig.ReceiptNumber,
            merchant: _session.CurrentMerchant,
            location: _session.CurrentLocation,
            terminal: _session.CurrentTerminal,
            employee: _session.CurrentEmployee,
            customerName: orig.Customer?.DisplayName,
            isReprint: false,
            storeText: _storeText?.Current,
            reasonCode: _building.ReasonCode,
            isTraining: _completedTraining,
            storedValue: _context.StoredValuePayments.AsNoTracking()
                .Where(p => p.OwnerId == refund.Id.ToString())
                .ToDictionary(p => p.PaymentId));
    }

    [RelayCommand]
    private async Task EmailRefundReceiptAsync()
    {
        // Nothing can be emailed until a refund has been issued.
        if (_completedRefund is null) return;
        var email = EmailAddress.Trim();
        if (!Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
        {
            EmailStatus = "Enter a valid email address.";
            return;
        }
        try
        {
            // The status says the email was queued, not delivered, because the receipt is only
            // handed to the submitter's queue.
            await new ReceiptEmailSubmitter(_context).EnqueueRefundAsync(_completedRefund, RenderReceipt(_completedRefund), email, CancellationToken.None);
            EmailStatus = "Refund receipt email queued for delivery.";
        }
        catch (Exception ex)
        {
            EmailStatus = $"Could not queue the email: {ex.Message}";
        }
    }

    /// <summary>
    /// Opens the drawer without printing. It uses IsPrinting so the print buttons show as busy
    /// while the drawer call runs.
    /// </summary>
    private async Task OpenDrawerAsync()
    {
        if (_printer is null) return;
        IsPrinting = true;
        try
        {
            var result = await _printer.OpenDrawerAsync();
            // Success clears the pending drawer and records it, and failure offers a retry that
            // comes back here.
            if (result.IsSuccess)
            {
                _drawerPending = false;
                AuditDrawerOpened();
                CanRetryPrint = false;
            }
            else
            {
                CanRetryPrint = true;
                PrintError = $"The cash drawer didn't open: {result.ErrorMessage}";
            }
        }
        finally
        {
            IsPrinting = false;
        }
    }

    /// <summary>
    /// With auto-print off and cash still due, a retry only opens the drawer. Otherwise it
    /// reprints, which also asks for the drawer while it is pending. Without a printer the reprint
    /// returns at once.
    /// </summary>
    [RelayCommand]
    private Task RetryPrintAsync() =>
        _printer?.Settings?.AutoPrint == false && _drawerPending
            ? OpenDrawerAsync()
            : PrintRefundReceiptAsync();

    [RelayCommand]
    private async Task ExchangeAsync()
    {
        // Shares the busy and completed guards with CompleteAsync, so an exchange can't start
        // during or after an issued refund.
        if (IsBusy || IsCompleted) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The refund must be fully computed (limits, reason, balance check) before its value
            // funds the exchange — the credit is applied on the draft refund, so the sale and the
            // server transaction reference the same refund id.
            var refund = await BuildAsync(withPayments: false);
            if (refund is null) return; // waiting for a manager — they'll retry
            // This method saves nothing. The unsaved refund and the original receipt number go to
            // the sale screen as credit.
            var credit = new ExchangeCredit(refund, _building.OriginalTransaction.ReceiptNumber)
            {
                ReasonCode = _building.ReasonCode,
                IsTrainingMode = _session.IsTrainingMode,
            };
            _navigation.NavigateTo<SaleViewModel>().StartExchange(credit);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not start the exchange: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Applies the limit, reason and builds the refund. Null while waiting for a manager to approve.</summary>
    private async Task<Refund?> BuildAsync(bool withPayments = true)
    {
        // Assumes an employee is signed in.
        var employee = _session.CurrentEmployee!;
        var total = _building.Builder.Total;
        // A null limit means no cap. With a limit of 10000 and a total of 15000, a manager is
        // asked, and the approver's id goes onto the refund.
        var limit = EmployeePolicies.GetRefundLimitMinorUnits(employee);
        EmployeeId? approvedBy = null;
        if (limit is { } maxMinor && total.MinorUnits > maxMinor)
        {
            // Returns the approving manager's id, or null when approval was not given.
            approvedBy = _overrideService.RequestApproval(total, maxMinor);
            if (approvedBy is null)
            {
                ErrorMessage = "Manager approval required to refund this amount.";
                return null;
            }
        }

        var clientRecordedAt = DateTimeOffset.UtcNow;
        var builder = _building.Builder;
        var completionContext = new RefundCompletionContext
        {
            TerminalId = _session.CurrentTerminal.Id,
            EmployeeId = employee.Id,
            RefundNumber = await LocalNumbers.NextRefundNumberAsync(_context, _session.CurrentTerminal),
            ClientRecordedAt = clientRecordedAt,
            IdempotencyKey = IdempotencyKey.New(),
            ApprovedByEmployeeId = approvedBy,
            ShiftId = _session.CurrentShift?.Id,
            Reason = _building.ReasonNote,
        };
        var refund = builder.Build(completionContext);

        // The exchange path stops here with no payment legs, because the refund's value becomes
        // credit on the new sale.
        if (!withPayments) return refund;

        // Card amount first so its legs (which carry the original card payment id) appear on the
        // transaction ledger before the remainder of the refund tenders.
        if (CardAmount.MinorUnits > 0)
        {
            // CardAmount is above zero only when UpdateSplit found a card source, which is why the
            // null-forgiving access to CardSource holds here.
            refund.Payments.Add(new RefundPayment
            {
                Id = RefundPaymentId.New(),
                RefundId = refund.Id,
                OriginalPaymentId = CardSource!.PaymentId,
                TenderType = TenderType.Card,
                // A card leg starts Pending — the server assigns its status.
                Amount = CardAmount,
                Status = "Pending",
                IdempotencyKey = IdempotencyKey.New(),
                RecordedAt = clientRecordedAt,
            });
        }

        // A stored-value leg is Captured at once, and its tender follows the chosen flag. Together
        // the three legs always add up to the refund total.
        if (StoredValueAmount.MinorUnits > 0)
        {
            refund.Payments.Add(new RefundPayment
            {
                Id = RefundPaymentId.New(),
                RefundId = refund.Id,
                TenderType = RefundToGiftCard ? TenderType.GiftCard : TenderType.StoreCredit,
                Amount = StoredValueAmount,
                Status = "Captured",
                IdempotencyKey = IdempotencyKey.New(),
                RecordedAt = clientRecordedAt,
            });
        }

        // The cash leg is whatever the card and stored value did not take.
        if (CashAmount.MinorUnits > 0)
        {
            refund.Payments.Add(new RefundPayment
            {
                Id = RefundPaymentId.New(),
                RefundId = refund.Id,
                TenderType = TenderType.Cash,
                Amount = CashAmount,
                Status = "Captured",
                IdempotencyKey = IdempotencyKey.New(),
                RecordedAt = clientRecordedAt,
            });
        }

        return refund;
    }

    /// <summary>Which gift card each of a refund's gift-card legs was refunded onto, so the server
    /// can put it back on the right account. A source card only applies when that was how the sale
    /// was paid — a newly numbered card refunds onto its own number.</summary>
    private RefundWireExtras WireExtras(Refund? refund = null) =>
        new RefundWireExtras(
            _building.ReasonCode,
            _session.IsTrainingMode,
            GiftCardLegs: refund is null ? null : refund.Payments
                .Where(p => p.TenderType == TenderType.GiftCard)
                .ToDictionary(p => p.Id, _ => new GiftCardRefundTarget(
                    GiftCardId: GiftCardSource?.GiftCardId,
                    GiftCardCode: GiftCardSource is null ? _giftCardCode : null)));

    /// <summary>Puts the server's status and processor reference in place of the on-till
    /// card legs' pending guesses.</summary>
    private static void ApplyServerPayments(Refund refund, RefundSyncResponse response)
    {
        // The card legs are copied to a list first, because the loop removes and adds legs in
        // Payments. A leg the server did not return keeps its pending values.
        foreach (var leg in refund.Payments.Where(p => p.TenderType == TenderType.Card).ToList())
        {
            var theirs = response.Payments.FirstOrDefault(p => p.Id == leg.Id.ToString());
            if (theirs is null) continue;
            refund.Payments.Remove(leg);
            // The replacement keeps the leg's ids, amount, key and time, taking only the status
            // and processor reference from the server.
            refund.Payments.Add(new RefundPayment
            {
                Id = leg.Id, RefundId = leg.RefundId, OriginalPaymentId = leg.OriginalPaymentId,
                TenderType = leg.TenderType, Amount = leg.Amount, Status = theirs.Status,
                ProcessorReference = theirs.ProcessorReference, IdempotencyKey = leg.IdempotencyKey,
                RecordedAt = leg.RecordedAt,
            });
        }
    }

    /// <summary>
    /// Declines and card errors point the operator to cash. A missing original sale suggests
    /// waiting, and any other code shows the server's message.
    /// </summary>
    private static string RejectionMessage(RefundSubmitResult.Rejected rejected) => rejected.Code switch
    {
        "original_transaction_not_found" =>
            "The original sale hasn't reached the server yet. Try again in a moment, or refund in cash.",
        "card_refund_declined" or "card_refund_failed" or "card_refund_unavailable" or "card_refund_exceeds_payment" =>
            rejected.Message + " You can refund in cash instead.",
        _ => "The server refused the refund: " + rejected.Message,
    };

    /// <summary>
    /// Stored value takes the whole total, so that case is checked first. Otherwise it is cash
    /// only, or card with any cash remainder; for example, card 3000 and cash 2000 gives both parts
    /// joined by "and".
    /// </summary>
    private string Describe()
    {
        if (StoredValueAmount.MinorUnits > 0)
            return RefundToGiftCard
                ? $"{StoredValueAmount} loaded onto gift card {GiftCardCodes.Mask(GiftCardSource?.Last4 ?? _giftCardCode!)}"
                : $"{StoredValueAmount} added to store credit";
        if (CardAmount.MinorUnits == 0) return $"{CashAmount} cash returned";
        var card = $"{CardAmount} back to {CardSource!.Label}";
        return CashAmount.MinorUnits > 0 ? $"{card} and {CashAmount} cash" : card;
    }

    [RelayCommand]
    private void Done() => _navigation.NavigateTo<SaleViewModel>();

    [RelayCommand]
    private void Cancel()
    {
        // After completion the refund can't be cancelled. Before that, it returns to the same
        // building screen instance, so its selections are kept.
        if (IsCompleted) return;
        _navigation.NavigateToInstance(_building);
    }
}
