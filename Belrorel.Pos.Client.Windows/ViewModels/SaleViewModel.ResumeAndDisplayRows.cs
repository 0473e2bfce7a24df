/*
 * Restores a parked sale into the cart and defines the display rows used by the sale screen.
 * CatalogItem pairs a product variant with its price text, optional stock and options, and derives
 * labels from them, while CartLineDisplay carries preformatted cart line text. ResumeSaleAsync
 * runs its guards in order, then loads and checks the stored row, restores the cart and customer,
 * deletes the row and reloads the parked list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.EntityFrameworkCore;
namespace Belrorel.Pos.Client.Windows.ViewModels;

#region Models

/// <summary>Flattened catalog item.</summary>
public sealed record CatalogItem(
    Product Product,
    ProductVariant Variant,
    string DisplayName,
    string DisplayPrice,
    StockLevel? Stock = null,
    OpenPriceProduct? OpenPrice = null,
    // The product's other sellable options. Null when there's only one to pick from.
    IReadOnlyList<CatalogItem>? Variants = null)
{
    /// <summary>
    /// How many options to pick between, e.g. "2 options". Empty when there's no
    /// choice to make.
    /// </summary>
    public string OptionsText =>
        Variants is { Count: > 1 } set ? $"{set.Count} options" : string.Empty;

    /// <summary>
    /// "12 in stock", "Low: 2 left", or "Out of stock". Empty when the item has no
    /// recorded stock.
    /// </summary>
    public string StockText =>
        Stock switch
        {
            { OnHand: <= 0 } => "Out of stock",
            { IsLow: true } s => $"Low: {s.OnHand} left",
            { } s => $"{s.OnHand} in stock",
            _ => string.Empty,
        };

    /// <summary>True when the recorded stock level is low.</summary>
    public bool IsLowStock => Stock?.IsLow ?? false;
}

/// <summary>Cart line prepared for display.</summary>
public sealed record CartLineDisplay(
    TransactionLineItemId Id,
    string Name,
    int Quantity,
    string UnitPrice,
    string LineTotal,
    string? DiscountText = null,
    string? PriceNote = null,
    bool CanChangeQuantity = true,
    bool CanRename = false)
{
    /// <summary>
    /// Only a null DiscountText hides the discount, so an empty string still counts as having one.
    /// </summary>
    public bool HasDiscount => DiscountText is not null;
    public bool HasPriceNote => PriceNote is not null;
}
#endregion

public partial class SaleViewModel : ObservableObject, IActivatable, IDisposable
{
    #region Sale management

    /// <summary>
    /// Takes a parked sale back.
    /// </summary>
    /// <remarks>
    /// If the current basket has items, tells the caller to tidy it first - silently
    /// merging two customers' baskets is exactly what parking was introduced to avoid.
    /// </remarks>
    [RelayCommand]
    private async Task ResumeSaleAsync(ParkedSaleDisplay? parked)
    {
        if (parked is null)
            return;

        // Refuses rather than merging, so the parked lines never mix with a basket that already
        // holds items.
        if (!_builder.IsEmpty)
        {
            ParkMessage = "Finish, park or clear the current sale first.";
            return;
        }

        // A pending card payment also blocks resuming, even when the basket is empty.
        if (HasPendingCardPayment)
        {
            ParkMessage = PendingCardMessage;
            return;
        }

        var row = await _context.ParkedSales
            .FirstOrDefaultAsync(p => p.Id == parked.Id);
        // The row is already gone, so the parked list is reloaded to drop the stale entry instead
        // of failing.
        if (row is null)
        {
            await LoadParkedAsync();
            return;
        }

        var cart = ParkedCartJson.Deserialize(row.CartJson);
        // A cart that cannot be read skips this check, and resuming goes on with nothing restored.
        if (cart is not null && cart.Training != _session.IsTrainingMode)
        {
            ParkMessage = cart.Training
                ? "This sale was parked in training. Switch training on to resume it."
                : "This sale was parked outside training. End training to resume it.";
            return;
        }

        int skipped = 0;
        if (cart is not null)
        {
            // A restored priced sale takes the place of line-by-line restoring and of the order
            // discount.
            var restoredPriced = RestorePricedSale(cart.PendingCard);
            // The count of lines that could not be restored is kept for the message at the end.
            if (!restoredPriced)
                skipped = RestoreLines(cart.Lines ?? [], row.ParkedAt);

            if (!restoredPriced && FromParked(cart.OrderDiscount) is { } discount)
                _builder.SetOrderDiscount(discount);

            // The customer is cleared when the stored id does not parse.
            Customer = CustomerId.TryParse(cart.CustomerId, out var customerId)
                ? await _context.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId)
                : null;
        }

        RefreshCart();
        // The pending card is saved only after RefreshCart has run.
        if (cart?.PendingCard is { } pendingCard)
            _currentSale?.SavePendingCard(pendingCard);

        // The parked row is deleted only after the cart has been restored.
        _context.ParkedSales.Remove(row);
        await _context.SaveChangesAsync();

        IsParkedListOpen = false;
        // The pending card message wins; otherwise skipped = 2 gives "Resumed. 2 item(s) are no
        // longer on sale and were left out." and zero clears the message.
        ParkMessage = cart?.PendingCard is null
            ? skipped > 0 ? $"Resumed. {skipped} item(s) are no longer on sale and were left out." : null
            : PendingCardMessage;

        await LoadParkedAsync();
    }
    #endregion
}
