/*
 * Runs the till's sale screen. It asks for discounts and gets a manager's approval where the
 * cashier's role needs one, and it audits applied discounts and voids. It also attaches customers,
 * starts and cancels exchanges, writes the cart to the machine's own store, and sends payments,
 * cash events, refunds, settings and sign-out to other screens through navigation and factories.
 * Every command shares _builder, _held, Exchange, Customer and _session, and ParkMessage is how a
 * refused action explains itself. Commands that change the cart call IsCartLocked first and
 * RefreshCart after a change. A card payment that is still waiting to be checked blocks most
 * actions until it is resolved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Customers;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>The main till: scan/search products, manage the cart, take payments.</summary>
public partial class SaleViewModel : ObservableObject, IActivatable, IDisposable
{
    /// <summary>Asks the cashier for a discount and gets a manager's approval where the cashier needs one.</summary>
    private DiscountDecision? AskDiscount(string title, Money appliesTo, bool hasDiscount)
    {
        if (_discountPrompt is null)
            return null; // no way to ask: keep what is there rather than refuse for a different reason.
        // There are three outcomes. Remove gives a decision with a null discount, which clears the
        // current one. Apply gives a discount once any needed approval is granted. Any other
        // choice, or a refused approval, gives null, which means no decision at all.
        switch (_discountPrompt.Ask(title, appliesTo, hasDiscount))
        {
            case DiscountChoice.Remove:
                return new DiscountDecision(Discount: null);
            case DiscountChoice.Apply apply:
                var requester = _session.CurrentEmployee;
                EmployeeId? approver = requester?.Id;
                // A cashier whose role may discount freely is recorded as their own approver. With
                // nobody signed in, or a role that needs approval, a manager override must return
                // an id, and without one the method gives no decision.
                if (requester is null || !Application.Identity.EmployeePolicies.CanDiscountWithoutApproval(requester.Role))
                {
                    if (_managerOverride is null)
                        return null;
                    // For example, 1250 basis points becomes 1250 / 100m = 12.5 and is shown as
                    // "12.5% off", while 1000 becomes "10% off" because the "0.##" format drops
                    // trailing zeros.
                    var what = apply.Type != DiscountType.Percentage ? $"{apply.FixedAmount} off" : $"{apply.PercentageBasisPoints / 100m:0.##}% off";
                    approver = _managerOverride.RequestApproval($"Approve a discount of {what}.");
                    if (approver is null)
                        return null;
                }

                // Every type other than Percentage takes the fixed-amount path, so FixedAmount
                // must hold a value for those types and PercentageBasisPoints must hold one for
                // percentages.
                var discount = apply.Type != DiscountType.Percentage
                    ? Belrorel.Pos.Application.Sales.SaleDiscount.Amount(apply.FixedAmount!.Value, apply.Reason, approver)
                    : Belrorel.Pos.Application.Sales.SaleDiscount.Percent(apply.PercentageBasisPoints!.Value, apply.Reason, approver);
                return new DiscountDecision(discount);
        }
        return null;
    }

    /// <summary>
    /// One audit record per applied discount, with its reason, the approving manager and the product it was on.
    /// </summary>
    private void AuditDiscount(Belrorel.Pos.Application.Sales.SaleDiscount? discount, long amountOffMinor, ProductId? productId)
    {
        if (discount is null) return;
        // The actor is whoever is signed in and the approver comes from the discount itself. The
        // productId context is added only when a product id is passed.
        _audit?.Record(
            "discount.applied",
            _session.CurrentEmployee?.Id,
            discount.ApprovedByEmployeeId,
            discount.Reason,
            amountOffMinor,
            details: productId is { } id ? new Dictionary<string, object?> { ["productId"] = id.ToString() } : null);
    }

    [RelayCommand]
    private void ChooseCustomer()
    {
        // IsCartLocked has already set ParkMessage to say why, so the command just returns.
        if (IsCartLocked())
            return;
        // A missing prompt makes the switch value null, which matches no case, so the customer
        // stays as it was, as it does for any other choice.
        switch (_customerPrompt?.Ask(HasCustomer))
        {
            case CustomerChoice.Select select:
                Customer = select.Customer;
                break;
            case CustomerChoice.Remove:
                Customer = null;
                break;
        }
    }

    /// <summary>Starts an exchange from an original sale.</summary>
    public void StartExchange(Belrorel.Pos.Client.Windows.Sales.ExchangeCredit credit)
    {
        Exchange = credit;
        // Exchanging against a customer's account gives them credit on it, so the account rides along.
        if (credit.Refund.CustomerId is { } customerId)
            Customer = _context.Customers.AsNoTracking().FirstOrDefault(c => c.Id == customerId);
        ParkMessage = null;
        RefreshCart();
    }

    [RelayCommand]
    private void CancelExchange()
    {
        // Unlike clearing, cancelling an exchange is refused while a gift card or store credit is
        // held.
        if (IsCartLocked())
            return;
        Exchange = null;
        RefreshCart();
    }

    [RelayCommand]
    private void ClearCart()
    {
        // Held tenders are allowed here because ReleaseAllHeld gives them back before the cart
        // empties. A card payment that is still waiting to be checked still blocks clearing.
        if (IsCartLocked(allowHeld: true))
            return;
        ReleaseAllHeld();
        // A void is audited only when there were lines, and the total and line count are read
        // before Clear erases them.
        if (!_builder.IsEmpty)
            _audit?.Record("sale.voided", _session.CurrentEmployee?.Id,
                amountMinor: _builder.Total.MinorUnits, details: new Dictionary<string, object?> { ["lines"] = _builder.Lines.Count });
        _builder.Clear();
        RefreshCart();
    }

    private void VoidLine(TransactionLineItemId lineId)
    {
        // The line is fetched before removal so its subtotal, product and quantity can still be
        // audited. Nothing is recorded if the line is missing or RemoveLine reports false.
        var line = _builder.Lines.FirstOrDefault(l => l.Id == lineId);
        if (line is null || !_builder.RemoveLine(lineId))
            return;
        _audit?.Record("line.voided", _session.CurrentEmployee?.Id,
            amountMinor: line.LineSubtotal.MinorUnits,
            details: new Dictionary<string, object?> { ["productId"] = line.ProductId.ToString(), ["quantity"] = line.Quantity });
    }

    /// <summary>Writes the cart to the machine's own store after every change, so a power cut or restart loses nothing.</summary>
    private void SaveCurrentSale()
    {
        // Nothing is written when there is no local store or while _restorePending or _restoring
        // is set.
        if (_currentSale is null || _restorePending || _restoring)
            return;
        // The customer is stored as its id string, the exchange as a snapshot, and the training
        // flag alongside. Held tenders become null rather than an empty list when none are held.
        _currentSale.Save(new CurrentCart(
            _builder.Lines.Select(ParkedLine.From).ToList(),
            ToParked(_builder.OrderDiscount),
            Customer?.Id.ToString(),
            Exchange is null ? null : Belrorel.Pos.Client.Windows.Sales.ExchangeSnapshot.From(Exchange), null, _session.IsTrainingMode,
            _held.Count == 0 ? null : _held.ToList()));
    }

    /// <summary>
    /// This reads the saved pending card from the local store on every access, so it stays true
    /// across sign-outs for as long as that record exists.
    /// </summary>
    public bool HasPendingCardPayment => _currentSale?.LoadPendingCard() is not null;

    /// <summary>Whether the cart can't be changed now: a card payment is waiting to be checked, or, unless
    /// <paramref name="allowHeld"/> is set, a gift card or store credit is applied to it.</summary>
    private bool IsCartLocked(bool allowHeld = false)
    {
        // The pending card check runs first, so its message wins when both conditions hold.
        if (HasPendingCardPayment)
        {
            ParkMessage = PendingCardMessage;
            return true;
        }
        if (!allowHeld && _held.Count > 0)
        {
            ParkMessage = HeldTenderLockedMessage;
            return true;
        }
        return false;
    }

    private void OpenPendingCardCheck()
    {
        // Goes through the ordinary card-payment screen: there is no second payment flow to keep in step.
        // The same factory as PayCard is used, with this view model passed in.
        _navigation.NavigateToInstance(_cardPaymentFactory(this));
    }

    // ---- parking -------------------------------------------------------

    [RelayCommand]
    private async Task ToggleParkedListAsync()
    {
        // The list is reloaded only when it opens, not when it closes.
        IsParkedListOpen = !IsParkedListOpen;
        if (IsParkedListOpen)
            await LoadParkedAsync();
    }

    [RelayCommand]
    private async Task DiscardParkedAsync(ParkedSaleDisplay? parked)
    {
        if (parked is null)
            return;

        // If the record has already gone, the command skips removal and simply reloads the list.
        var record = await _context.ParkedSales.FirstOrDefaultAsync(p => p.Id == parked.Id);
        // The parked sale's saved cart is read, and a recorded pending card payment refuses the
        // discard and leaves both the record and the list untouched.
        if (record is not null && Belrorel.Pos.Client.Windows.Sales.ParkedCartJson.Deserialize(record.CartJson)?.PendingCard is not null)
        {
            // A card payment was started against it: discarding it would leave that payment unchecked.
            ParkMessage = "This parked sale has a card payment that hasn't been checked. Resume it and press Card to check it.";
            return;
        }

        if (record is not null)
        {
            _context.ParkedSales.Remove(record);
            await _context.SaveChangesAsync();
        }

        await LoadParkedAsync();
    }

    /// <summary>Loads the parked sales for this store into the overlay, oldest ticket first.</summary>
    private async Task LoadParkedAsync()
    {
        var sales = await _context.ParkedSales
            .AsNoTracking()
            .OrderBy(p => p.ParkedAt)
            .ToListAsync();

        ParkedSales.Clear();
        foreach (var sale in sales)
        {
            // Each row shows the label and a summary such as "3 item(s) · " followed by the total
            // formatted as USD Money from its minor units.
            ParkedSales.Add(new ParkedSaleDisplay(
                sale.Id,
                sale.Label,
                $"{sale.ItemCount} item(s) · {new Money(sale.TotalMinor, Currency.Usd)}"));
        }
        ParkedCount = sales.Count;
    }

    /// <summary>Converts the Application discount into the serialisable shape the ParkedSale column expects.</summary>
    private static ParkedDiscount? ToParked(Belrorel.Pos.Application.Sales.SaleDiscount? d) =>
        Belrorel.Pos.Client.Windows.Sales.ParkedDiscounts.From(d);

    /// <summary>Reverses <see cref="ToParked"/>: rebuilds the Application discount from the serialised parked shape.</summary>
    private static Belrorel.Pos.Application.Sales.SaleDiscount? FromParked(ParkedDiscount? d) => Belrorel.Pos.Client.Windows.Sales.ParkedDiscounts.To(d);

    /// <summary>
    /// Puts the priced sale of a pending card payment back on the register as it was priced. The builder is reset first.
    /// </summary>
    private bool RestorePricedSale(PendingCardPayment? pending)
    {
        // The method returns false, leaving the builder untouched, when there is no pending sale
        // or no merchant. The builder is cleared only after both checks pass.
        var priced = pending?.Sale;
        var merchant = _session.CurrentMerchant;
        if (priced is null || merchant is null)
            return false;
        _builder.Clear();
        // A replay that fails or disagrees leaves a half-restored cart, so it is cleared again and
        // the caller falls back to restoring line by line.
        if (priced.RestoreInto(_builder, merchant.Id))
            return true;
        _builder.Clear();
        return false;
    }

    // ---- payment entry point --------------------------------------------

    [RelayCommand]
    private void PayCash()
    {
        // With an unchecked card payment, cash is not offered: the message is set and the card
        // check screen opens instead.
        if (HasPendingCardPayment)
        {
            ParkMessage = PendingCardMessage;
            OpenPendingCardCheck();
            return;
        }
        if (!CanPay)
            return;
        _navigation.NavigateToInstance(_cashPaymentFactory(this));
    }

    [RelayCommand]
    private void PayCard()
    {
        if (HasPendingCardPayment)
        {
            OpenPendingCardCheck();
            return;
        }
        if (!CanPay)
            return;
        // Training has no real processor, so a sale with something still owed can't be charged to a card.
        if (_session.IsTrainingMode && AmountDue.MinorUnits > 0)
        {
            ParkMessage = TrainingCashOnlyMessage;
            return;
        }
        // When the amount due is already zero, no card is charged and the sale settles through
        // PayCash, which runs its own checks again.
        if (AmountDue.MinorUnits == 0)
        {
            // Nothing is owed: there is no card to charge, so it settles through the cash screen.
            PayCash();
            return;
        }
        _navigation.NavigateToInstance(_cardPaymentFactory(this));
    }

    [RelayCommand]
    private void ToggleTraining()
    {
        if (IsCartLocked())
            return;
        // Switching is allowed only on an empty cart with no exchange, so no sale straddles live
        // and training modes.
        if (!_builder.IsEmpty || HasExchange)
        {
            ParkMessage = "Finish, park or clear the sale before switching training.";
            return;
        }
        var operatorEmployee = _session.CurrentEmployee;
        if (operatorEmployee is null)
            return;
        EmployeeId? approver = null;
        // Anyone who can discount without approval can switch training without approval.
        if (!Application.Identity.EmployeePolicies.CanDiscountWithoutApproval(operatorEmployee.Role))
        {
            if (_managerOverride is null)
                return;
            approver = _managerOverride.RequestApproval(_session.IsTrainingMode
                ? "End training mode on this till."
                : "Start training mode on this till. Sales will not be real.");
            if (approver is null)
                return;
        }

        // On start the flag is set before the audit record, and on end the record comes before the
        // flag is cleared, so both records are written while training is on.
        var starting = !_session.IsTrainingMode;
        if (starting)
        {
            _session.SetTrainingMode(true);
            _audit?.Record("training.started", operatorEmployee.Id, approvedBy: approver);
        }
        else
        {
            _audit?.Record("training.ended", operatorEmployee.Id, approvedBy: approver);
            _session.SetTrainingMode(false);
        }
        IsTrainingMode = starting;

        StoreCreditText = null;
        ParkMessage = starting ? "Training mode is on. Sales are not real and are cash only." : "Training mode is off.";
        RefreshCart();
        // This call is not awaited, so the command returns before the parked list has reloaded.
        LoadParkedAsync();
    }

    [RelayCommand]
    private void Refund()
    {
        if (IsCartLocked())
            return;
        // A refund cannot begin while an exchange is in progress.
        if (HasExchange)
        {
            ParkMessage = "Finish or cancel the exchange first.";
            return;
        }
        _navigation.NavigateTo<RefundLookupViewModel>();
    }

    [RelayCommand]
    private void Logout()
    {
        // A sale with a card payment waiting to be checked keeps what it holds; everything else is the ordinary sign-out.
        if (!HasPendingCardPayment)
            ReleaseAllHeld();
        // The cart, exchange and customer are always cleared in memory, even when the saved cart
        // is kept for a pending card.
        _builder.Clear();
        Exchange = null;
        Customer = null;
        // The saved cart is kept while a card payment waits, so the next cashier on this till can still check it.
        if (!HasPendingCardPayment)
            _currentSale?.Clear();
        // Training is ended and audited before sign-out, so the next sign-in starts in live mode.
        if (_session.IsTrainingMode)
        {
            _audit?.Record("training.ended", _session.CurrentEmployee?.Id);
            _session.SetTrainingMode(false);
        }
        // The audit runs before SignOut so CurrentEmployee still identifies who left.
        _audit?.Record("staff.signed_out", _session.CurrentEmployee?.Id);
        _session.SignOut();
        _navigation.NavigateTo<LoginViewModel>();
    }

    [RelayCommand]
    private void SwitchUser() => LockTill(inactivity: false);

    /// <summary>The inactivity lock: the same screen as switching user, for when nobody has chosen to change.</summary>
    public void LockForInactivity() => LockTill(inactivity: true);

    private void LockTill(bool inactivity)
    {
        // With nobody signed in, nothing is saved or locked.
        var cashier = _session.CurrentEmployee;
        if (cashier is null)
            return;
        // Saved before locking, so the next person to sign in finds the sale as it was.
        SaveCurrentSale();
        // If there is a sale in the cart, it is not being walked away from: the next person signs in with a PIN and finds
        // it there and carries on. Saying so is what stops the pad looking like it has thrown the sale away.
        var heldSale = !_builder.IsEmpty || HasExchange || HasPendingCardPayment;
        var prefix = inactivity ? "Locked after a while without use." : cashier.DisplayName + " switched user.";
        var reason = heldSale
            ? prefix + " " + cashier.DisplayName + "'s sale is kept: enter a PIN to carry on with it."
            : prefix + " Enter a PIN to sign in.";
        // The session is locked rather than signed out, and the cart, exchange and held tenders
        // stay in memory. The cause tells the two audit records apart.
        _audit?.Record("staff.signed_out", cashier.Id, details: new Dictionary<string, object?> { ["cause"] = inactivity ? "inactivity_lock" : "switch_user" });
        _session.Lock(reason);
        _navigation.NavigateTo<LoginViewModel>();
    }

    /// <summary>Only someone who can approve discounts may set how soon an idle till locks.</summary>
    public bool CanSetLockTimer
    {
        get
        {
            // Both the lock settings and the entry prompt are needed, so without either the
            // command does nothing.
            if (_lockSettings is null || _entryPrompt is null)
                return false;
            var role = _session.CurrentEmployee?.Role;
            return role is { } r && Application.Identity.EmployeePolicies.CanApproveDiscount(r);
        }
    }

    [RelayCommand]
    private async Task SetLockTimerAsync()
    {
        if (!CanSetLockTimer) return;
        // Validation accepts whole numbers from 0 to 240 inclusive: for example, "15" passes,
        // while "300" or "abc" shows the range message and keeps the prompt open.
        var entered = _entryPrompt!.Ask(new EntryRequest(
            "Lock the till when idle",
            $"Minutes without use before the till locks to the PIN pad, keeping the sale. 0 turns it off. Now: {_lockSettings!.Minutes}.",
            AskAmount: false,
            AmountLabel: "Price", Suggested: null,
            AskReason: false, ReasonRequired: false, AskCode: true,
            CodeLabel: "Minutes", CodeRequired: true, ConfirmText: "Save",
            Validate: r => int.TryParse(r.Code, out var m) && m is >= 0 and <= InactivityLockSettings.MaxMinutes
                ? null : $"Enter 0 to {InactivityLockSettings.MaxMinutes} minutes."));
        // The code is parsed again because the prompt returns raw text, and a cancelled prompt
        // gives null so nothing is saved.
        if (entered?.Code is null || !int.TryParse(entered.Code, out var minutes)) return;
        await _lockSettings!.SaveAsync(minutes);
        ParkMessage = minutes == 0 ? "The till won't lock by itself." : $"The till locks after {minutes} minute(s) without use.";
    }

    [RelayCommand]
    private async Task ReprintLastAsync()
    {
        // IsReprinting stops a second press from starting an overlapping reprint.
        if (_reprinter is null || IsReprinting)
            return;

        IsReprinting = true;
        ReceiptMessage = "Reprinting...";
        try
        {
            // With CancellationToken.None the reprint runs until the reprinter finishes or throws.
            var result = await _reprinter.ReprintLastAsync(CancellationToken.None);
            // A failed reprint must say so: the cashier believes they have a receipt in hand,
            // and the only recovery is to try again.
            ReceiptMessage = result.Print is { IsSuccess: false }
                ? $"{result.Message} Press Reprint last to try again."
                : result.Message;
        }
        catch (Exception ex)
        {
            // Any exception becomes a message on screen, and finally always clears IsReprinting so
            // Reprint can be pressed again.
            ReceiptMessage = $"Reprint failed: {ex.Message}";
        }
        finally
        {
            IsReprinting = false;
        }
    }

    [RelayCommand]
    private void OpenPrinterSettings()
    {
        if (_printerSettingsFactory is null)
            return;
        var settings = _printerSettingsFactory();
        // Closing settings returns to this same instance, so the cart in progress is still there.
        settings.Close = () => _navigation.NavigateToInstance(this);
        _navigation.NavigateToInstance(settings);
    }

    [RelayCommand]
    private void PayIn() => OpenCashEvent(CashEventType.PayIn);

    [RelayCommand]
    private void PayOut() => OpenCashEvent(CashEventType.PayOut);

    /// <summary>A drop is money moved from the drawer to the safe: a cash event, nothing sold, so no receipt.</summary>
    [RelayCommand]
    private void Drop() => OpenCashEvent(CashEventType.Drop);

    [RelayCommand]
    private void NoSale() => OpenCashEvent(CashEventType.NoSale);

    [RelayCommand]
    private void CloseShift() => _navigation.NavigateTo<CloseShiftViewModel>();

    private void OpenCashEvent(CashEventType eventType)
    {
        // The factory builds the cash event screen for the given type, which covers pay in, pay
        // out, drop and no sale.
        _navigation.NavigateToInstance(_cashEventFactory(eventType));
    }

    /// <summary>Called after a successful payment to reset the register.</summary>
    public void OnSaleCompleted()
    {
        // Stock moved on this machine: pull fresh counts before the next scan.
        RequestCatalogReload();
        // Held tenders are emptied here without ReleaseAllHeld. The builder is replaced by a new
        // one with the stored tax rates and USD rather than cleared. Both happen before the
        // customer is cleared, whose change hook saves the current sale, so the paid sale is not
        // written back.
        _held.Clear();
        _builder = new SaleBuilder(_taxRates, Currency.Usd);
        Exchange = null;
        Customer = null;
        RefreshCart();
    }
}
