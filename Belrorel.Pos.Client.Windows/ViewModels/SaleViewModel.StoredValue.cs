/*
 * Gift card and store credit payment for the sale screen. Each pay command checks that the till
 * can take stored value, asks the cashier through the entry prompt, reads the balance from the
 * server and asks the server to hold an amount. Confirmed holds go into the shared _held list.
 * AddHeld, RemoveHeldTenderAsync, ReleaseAllHeld and RestoreHeld change that list, and
 * RefreshHeldDisplay lays it out. Server failures become cashier messages through
 * StoredValueTenders.Explain, and all feedback goes to ParkMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>The till's main screen: scan or search, build up the sale, take payment.</summary>
public partial class SaleViewModel : ObservableObject, IActivatable, IDisposable
    {
    /// <summary>Look a gift card up: what it is worth, without taking anything off it.</summary>
    [RelayCommand]
    private async Task CheckGiftCardAsync()
        {
        // Without a prompt there is no way to ask for a card number, so the command does nothing.
        if (_entryPrompt is null)
            return;
        // Training mode is checked before the till API, so a training till shows the training
        // message even when it has no API.
        if (_session.IsTrainingMode)
            {
            ParkMessage = "Gift cards and store credit aren't available in training.";
            return;
            }
        if (_tillApi is null)
            {
            ParkMessage = "Gift cards aren't available on this till.";
            return;
            }

        var asked = _entryPrompt.Ask(new EntryRequest("Check a gift card",
            "Scan or type the card number.", AskAmount: false,
            AmountLabel: "Price", Suggested: null, AskReason: false,
            AskCode: true, CodeLabel: "Card number", CodeRequired: true,
            ConfirmText: "Check",
            Validate: r => GiftCardCodes.Normalize(r.Code) is not null
                ? null : "A gift card number is 8 to 32 letters and digits.", SuggestedCode: null));
        // Normalizing again gives null when the prompt was cancelled, so that case ends here with
        // no message.
        var code = GiftCardCodes.Normalize(asked?.Code);
        if (code is null)
            return;

        // A lookup only reads the card and holds nothing. CancellationToken.None means the call
        // can't be cancelled from this screen.
        var looked = await _tillApi.LookupGiftCardAsync(code, CancellationToken.None);
        string text;
        if (looked is TillApiResult<GiftCardBalance>.Ok ok)
            {
            var card = ok.Value;
            // Available can be below balance, for example 3000 available of 5000 reads "$30.00
            // available ($50.00 balance, some held)."
            text = card.Status == "Active"
                ? $"Gift card {GiftCardCodes.Mask(card.Last4)}: {Money.Usd(card.AvailableMinor)} available"
                  + (card.AvailableMinor != card.BalanceMinor
                      ? $" ({Money.Usd(card.BalanceMinor)} balance, some held)."
                      : ".")
                : $"Gift card {GiftCardCodes.Mask(card.Last4)} is deactivated "
                  + $"({Money.Usd(card.BalanceMinor)} on it).";
            }
        else
            text = StoredValueTenders.Explain(looked, "gift cards");

        ParkMessage = text;
        }

    /// <summary>Type or scan a gift card, choose how much to put on it, and hold that towards the sale.</summary>
    [RelayCommand]
    private async Task PayGiftCardAsync()
        {
        // CanTakeStoredValue has already set the message when it refuses. It also guarantees
        // _tillApi and _entryPrompt are set, which the ! below relies on.
        if (!CanTakeStoredValue("gift cards"))
            return;

        // The due amount is taken before the prompt and used as the suggestion and in the closing
        // message.
        var due = AmountDue;
        var asked = _entryPrompt.Ask(new EntryRequest("Pay with a gift card",
            $"Scan or type the card number. {due} is due.", AskAmount: true,
            AmountLabel: "Amount from the card", Suggested: due, AskReason: false,
            AskCode: true, CodeLabel: "Card number", CodeRequired: true,
            ConfirmText: "Use card",
            Validate: r =>
                {
                if (GiftCardCodes.Normalize(r.Code) is null)
                    return "A gift card number is 8 to 32 letters and digits.";
                return r.Amount!.Value.MinorUnits > 0 ? null : "Enter how much to take from the card.";
                },
            SuggestedCode: null));
        // Ends silently if the cashier cancelled. The code is normalized again to get the form
        // sent to the server.
        if (asked?.Amount is not { } wanted || GiftCardCodes.Normalize(asked.Code) is not { } code)
            return;

        // The card is looked up afresh, because its status and its available amount decide what
        // can be held.
        var looked = await _tillApi!.LookupGiftCardAsync(code, CancellationToken.None);
        if (looked is not TillApiResult<GiftCardBalance>.Ok lookedOk)
            {
            ParkMessage = StoredValueTenders.Explain(looked, "gift cards");
            return;
            }
        var card = lookedOk.Value;

        if (card.Status != "Active")
            {
            ParkMessage = "That gift card has been deactivated.";
            return;
            }
        // A card may pay only once per sale. The match uses the server's GiftCardId, not the typed
        // code.
        if (_held.Any(h => h.GiftCardId == card.GiftCardId))
            {
            ParkMessage = "That card is already paying for this sale.";
            return;
            }

        // The amount is the least of what was asked, what is due and what the card has. For
        // example, asked 5000, due 3000 and available 2000 gives 2000.
        var amount = Math.Min(wanted.MinorUnits, Math.Min(AmountDue.MinorUnits, card.AvailableMinor));
        // Zero or less means the card is empty or nothing is due, and the message says which.
        if (amount <= 0)
            {
            ParkMessage = card.AvailableMinor <= 0
                ? "There's nothing left on that gift card."
                : "Nothing is due.";
            return;
            }

        // A new idempotency key is made for each hold, along with the session's merchant,
        // location, terminal and employee.
        var held = await _tillApi.HoldGiftCardAsync(new GiftCardHoldRequest(
                _session.CurrentMerchant!.Id.ToString(), _session.CurrentLocation.Id.ToString(),
                _session.CurrentTerminal.Id.ToString(), _session.CurrentEmployee.Id.ToString(),
                code, amount, "USD"),
            Belrorel.Pos.Primitives.Ids.IdempotencyKey.New(), CancellationToken.None);
        if (held is not TillApiResult<TenderHold>.Ok heldOk)
            {
            ParkMessage = StoredValueTenders.Explain(held, "gift cards");
            return;
            }

        // The tender joins the sale only after the server confirms the hold.
        AddHeld(HeldTender.From(heldOk.Value));
        // The first message means the card capped the amount below both the asked sum and the
        // earlier due. For example, due 3000, asked 3000 and 1200 available says it pays $12.00,
        // all it has, then reads AmountDue again.
        ParkMessage = amount < wanted.MinorUnits && amount < due.MinorUnits
            ? $"Gift card {GiftCardCodes.Mask(heldOk.Value.Last4)} pays {Money.Usd(amount)}, all it has. "
              + $"{AmountDue} still due."
            : $"Gift card {GiftCardCodes.Mask(heldOk.Value.Last4)} pays {Money.Usd(amount)}.";
        }

    /// <summary>Pay what is left with the customer's store credit.</summary>
    [RelayCommand]
    private async Task PayStoreCreditAsync()
        {
        // Store credit also needs a customer on the sale.
        if (!CanTakeStoredValue("store credit"))
            return;
        if (Customer is not { } customer)
            {
            ParkMessage = "Add the customer to the sale to use their store credit.";
            return;
            }
        // Only one store credit hold is allowed per sale. Any held tender that is not a gift card
        // counts as store credit.
        if (_held.Any(h => !h.IsGiftCard))
            {
            ParkMessage = "Store credit is already paying for this sale.";
            return;
            }

        var balanceResult = await _tillApi!.GetStoreCreditAsync(customer.Id, CancellationToken.None);
        if (balanceResult is not TillApiResult<StoreCreditBalance>.Ok ok)
            {
            ParkMessage = StoredValueTenders.Explain(balanceResult, "store credit");
            return;
            }
        var credit = ok.Value;
        // The shown balance updates from this lookup even if the cashier then cancels.
        StoreCreditText = $"Store credit {Money.Usd(credit.AvailableMinor)}";

        if (credit.AvailableMinor <= 0)
            {
            ParkMessage = customer.DisplayName + " has no store credit to use.";
            return;
            }

        // The suggestion is what is due, capped by the credit. For example, 4500 due with 3000
        // available suggests $30.00.
        var suggested = Money.Usd(Math.Min(AmountDue.MinorUnits, credit.AvailableMinor));
        var asked = _entryPrompt.Ask(new EntryRequest("Pay with store credit",
            $"{customer.DisplayName} has {Money.Usd(credit.AvailableMinor)} of store credit. {AmountDue} is due.",
            AskAmount: true, AmountLabel: "Amount of store credit", Suggested: suggested,
            AskReason: false,
            ConfirmText: "Use store credit",
            Validate: r =>
                {
                    // Accepted amounts run from one minor unit up to both the available credit and
                    // AmountDue at the time of validation.
                    if (r.Amount!.Value.MinorUnits <= 0)
                        return "Enter how much store credit to use.";
                    if (r.Amount.Value.MinorUnits > credit.AvailableMinor)
                        return $"Only {Money.Usd(credit.AvailableMinor)} is available.";
                    return r.Amount.Value.MinorUnits <= AmountDue.MinorUnits
                        ? null : $"Only {AmountDue} is due.";
                },
            SuggestedCode: null));

        if (asked?.Amount is not { } amount)
            return;

        var held = await _tillApi.HoldStoreCreditAsync(new StoreCreditHoldRequest(
                _session.CurrentMerchant!.Id.ToString(), _session.CurrentLocation.Id.ToString(),
                _session.CurrentTerminal.Id.ToString(), _session.CurrentEmployee.Id.ToString(),
                customer.Id.ToString(), amount.MinorUnits, "USD"),
            Belrorel.Pos.Primitives.Ids.IdempotencyKey.New(), CancellationToken.None);
        if (held is not TillApiResult<TenderHold>.Ok heldOk)
            {
            ParkMessage = StoredValueTenders.Explain(held, "store credit");
            return;
            }

        AddHeld(HeldTender.From(heldOk.Value));
        // Shows what the server reports will remain after the hold.
        StoreCreditText = $"Store credit {Money.Usd(heldOk.Value.AvailableAfterMinor)} "
                          + "left after this sale";
        ParkMessage = $"Store credit pays {amount}.";
        }

    /// <summary>Take a held gift card or store credit off the sale.</summary>
    [RelayCommand]
    private async Task RemoveHeldTenderAsync(HeldTenderDisplay? display)
        {
        // Nothing comes off while a card payment is pending, and an unknown HoldId is ignored.
        if (display is null || HasPendingCardPayment)
            return;

        var tender = _held.FirstOrDefault(h => h.HoldId == display.HoldId);
        if (tender is null)
            return;

        // The tender leaves the sale and the cart refreshes before the server is told, so a slow
        // release doesn't keep it on screen.
        _held.Remove(tender);
        RefreshCart();
        await ReleaseAsync([tender]); // Let the card or the credit go.
        }

    /// <summary>
    /// Whether gift cards or store credit can be taken right now; when not, the reason is shown.
    /// They are not offered in training or while offline.
    /// </summary>
    private bool CanTakeStoredValue(string what)
        {
        if (HasPendingCardPayment)
            {
            ParkMessage = PendingCardMessage;
            return false;
            }
        if (_session.IsTrainingMode)
            {
            ParkMessage = "Gift cards and store credit aren't available in training.";
            return false;
            }
        if (_tillApi is null || _entryPrompt is null)
            {
            // The first letter is raised, so "gift cards" reads "Gift cards aren't available on
            // this till."
            ParkMessage = $"{char.ToUpperInvariant(what[0])}{what[1..]} aren't available on this till.";
            return false;
            }
        if (IsOffline)
            {
            ParkMessage = $"The till is offline, so {what} can't be used. Take another payment.";
            return false;
            }
        // Also refuses when paying isn't allowed now or nothing remains, so the commands stop
        // before asking for a card.
        if (!CanPay || AmountDue.MinorUnits <= 0)
            {
            ParkMessage = "Nothing is due.";
            return false;
            }
        return true;
        }

    private void AddHeld(HeldTender tender)
        {
        _held.Add(tender);
        RefreshCart();
        }

    /// <summary>
    /// Release holds off the server, ignoring failures. A hold reaches its timeout on its own,
    /// so releasing is what lets a card or the credit go before then.
    /// </summary>
    private async Task ReleaseAsync(IReadOnlyList<HeldTender> holds)
        {
        if (_tillApi is null)
            return;

        foreach (var hold in holds)
            {
            // Each hold is released on its own, and any exception is swallowed so one failure
            // doesn't stop the rest.
            try
                {
                await _tillApi.ReleaseHoldAsync(hold.HoldId, CancellationToken.None);
                }
            catch (Exception)
                {
                }
            }
        }

    /// <summary>
    /// Let go of every gift card and store credit held on the sale. Synchronous: the wipes
    /// that call it don't wait, and the release carries on in the background.
    /// </summary>
    private void ReleaseAllHeld()
        {
        if (_held.Count == 0)
            return;
        // The list is copied before clearing, so the sale empties at once while the release, not
        // awaited, works on the copy.
        var taken = _held.ToList();
        _held.Clear();
        _ = ReleaseAsync(taken);
        }

    /// <summary>Lay the held tenders out for the till screen.</summary>
    private void RefreshHeldDisplay()
        {
        // The screen list is rebuilt from _held each time, with each amount shown behind a minus
        // sign. The properties that depend on the holds are then raised again.
        HeldTenders.Clear();
        foreach (var held in _held)
            HeldTenders.Add(new HeldTenderDisplay(held.HoldId, held.Label, $"−{held.Amount}"));
        OnPropertyChanged(nameof(HasHeldTenders));
        OnPropertyChanged(nameof(CanUseStoredValue));
        OnPropertyChanged(nameof(CanPayStoreCredit));
        }

    /// <summary>
    /// Put back the gift cards and store credit a cart had in it, and say so when some of it
    /// had run out underneath the cashier — a hold is only good for a while. When any has run
    /// out, all of them are released and left off the sale, to be applied again.
    /// </summary>
    /// <param name="keepExpired">Restore holds even if they have run out.</param>
    private string? RestoreHeld(IReadOnlyList<HeldTender> saved, bool keepExpired)
        {
        if (saved is not { Count: > 0 })
            return null;

        var now = DateTimeOffset.UtcNow;
        // With keepExpired nothing is dropped. Otherwise a hold counts as expired once ExpiresAt
        // is at or before now.
        var dropped = keepExpired
            ? []
            : saved.Where(h => h.ExpiresAt <= now).ToList();
        // Even one expired hold releases every saved hold. For example, with two holds and one
        // expired, both are released and neither is restored.
        if (dropped.Count > 0)
            _ = ReleaseAsync(saved);
        if (dropped.Count > 0)
            return "The gift card or store credit on this sale was held too long and has been taken off. " +
                   "Apply it again.";

        // Restoring replaces what was held rather than adding to it.
        _held.Clear();
        _held.AddRange(saved);
        return null;
    }

    private async Task LoadStoreCreditAsync()
        {
        // Cleared first, so an earlier customer's balance doesn't stay up while loading or when
        // the lookup is skipped.
        StoreCreditText = null;
        var customer = Customer;
        if (customer is null || _tillApi is null || _session.IsTrainingMode || IsOffline)
            return;

        var result = await _tillApi.GetStoreCreditAsync(customer.Id, CancellationToken.None);
        // The text is hidden when balance and available are both zero, and a failed lookup leaves
        // it cleared.
        if (result is TillApiResult<StoreCreditBalance>.Ok ok && Customer?.Id == customer.Id) // Not for a customer chosen since.
            StoreCreditText = ok.Value.BalanceMinor > 0 || ok.Value.AvailableMinor > 0
                ? $"Store credit {Money.Usd(ok.Value.AvailableMinor)}"
                : null;
        }
    }
