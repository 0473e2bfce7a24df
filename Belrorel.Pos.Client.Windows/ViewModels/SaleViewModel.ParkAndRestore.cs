/*
 * Moves the till's current sale in and out of storage. Parking copies the cart's lines, order
 * discount, customer, pending card and training flag into a parked record and saves it. Only after
 * that does it clear the cart, the stored current sale and the customer. Restoring reads the
 * stored sale and first tries a priced restore, falling back to rebuilding individual lines. It
 * then reapplies the discount, exchange credit, customer and holds. Later messages overwrite
 * earlier ones, so a pending card's message always wins.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

public partial class SaleViewModel : ObservableObject, IActivatable, IDisposable
{
    /// <summary>Puts the current sale aside as a parked sale so it can be resumed later.</summary>
    [RelayCommand]
    private async Task ParkSaleAsync()
    {
        // Nothing is parked for an empty cart or when no employee is signed in, because the record
        // needs an employee id.
        if (_builder.IsEmpty || _session.CurrentEmployee is not { } employee)
        {
            return;
        }

        if (HasExchange)
        {
            ParkMessage = "An exchange can't be parked. Finish it or cancel the exchange.";
            return;
        }

        ReleaseAllHeld();
        var lines = _builder.Lines.Select(ParkedLine.From).ToList();
        var cart = new ParkedCart(
            lines,
            ToParked(_builder.OrderDiscount),
            Customer?.Id.ToString(),
            _currentSale?.LoadPendingCard(),
            _session.IsTrainingMode);
        var now = DateTimeOffset.Now;
        // The label is the first product's name, then "+N" for the other lines, then the short
        // time: three lines starting with Tea give "Tea +2 · " and the time.
        _context.ParkedSales.Add(new ParkedSale
        {
            Id = Guid.NewGuid(),
            Label = $"{_builder.Lines[0].ProductNameSnapshot}{(_builder.Lines.Count > 1 ? $" +{_builder.Lines.Count - 1}" : "")} · {now:t}",
            EmployeeId = employee.Id,
            ItemCount = _builder.Lines.Sum(l => l.Quantity),
            TotalMinor = _builder.Total.MinorUnits,
            CartJson = ParkedCartJson.Serialize(cart),
            ParkedAt = now,
        });
        // Saving comes before clearing, so a failed save throws and leaves the cart as it was.
        await _context.SaveChangesAsync();

        _currentSale?.Clear();
        _builder.Clear();
        Customer = null;
        RefreshCart();
        ParkMessage = "Sale parked. Resume it from Parked sales.";
        await LoadParkedAsync();
    }

    /// <summary>Brings back the sale in progress that was stored before, if there is one.</summary>
    private async Task RestoreCurrentSaleAsync()
    {
        var stored = _currentSale.Load();
        if (stored == null)
        {
            // With nothing stored, the pending flag is cleared and the current state is saved
            // instead.
            _restorePending = false;
            SaveCurrentSale();
            return;
        }

        var cart = stored.Cart;
        var restored = false;
        var dropped = 0;
        string? heldMessage = null;
        // Training mode is switched on only for a stored training cart that has content.
        if (cart.Training && !_session.IsTrainingMode && cart.HasContent)
        {
            _session.SetTrainingMode(true);
            IsTrainingMode = true;
        }

        // The finally block resets both flags even if a step throws.
        _restoring = true;
        try
        {
            restored = RestorePricedSale(cart.PendingCard);
            if (!restored && cart.Lines.Count > 0)
            {
                // Lines are rebuilt only when the priced restore failed, and this counts as a
                // restore only if a line survived.
                dropped = RestoreLines(cart.Lines, stored.SavedAt);
                restored = !_builder.IsEmpty;
            }

            if (_builder.OrderDiscount == null && FromParked(cart.OrderDiscount) is { } discount && !_builder.IsEmpty)
            {
                _builder.SetOrderDiscount(discount);
            }

            if (Exchange == null && cart.Exchange?.ToCredit() is { } credit)
            {
                Exchange = credit;
                restored = true;
            }

            if (Customer == null && CustomerId.TryParse(cart.CustomerId, out var customerId))
            {
                Customer = await _context.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId);
            }

            heldMessage = RestoreHeld(cart.Holds, cart.PendingCard != null);
        }
        finally
        {
            _restoring = false;
            _restorePending = false;
        }

        RefreshCart();
        // The notice appears only for a sale from an earlier run; two dropped items add "2 item(s)
        // are no longer on sale".
        if (stored.FromEarlierRun && (restored || dropped > 0))
        {
            ParkMessage = "Your sale in progress was restored."
                + (dropped > 0 ? $" {dropped} item(s) are no longer on sale and were left out." : string.Empty);
        }

        if (heldMessage != null)
        {
            ParkMessage = heldMessage;
        }

        if (cart.PendingCard != null)
        {
            ParkMessage = PendingCardMessage;
            if (stored.FromEarlierRun)
            {
                OpenPendingCardCheck();
            }
        }
    }

    private sealed record DiscountDecision(SaleDiscount? Discount);
}
