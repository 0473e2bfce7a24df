/*
 * Drives the till's sale screen. Cart commands change the shared _cart, then persist it with
 * SaveCurrentSale and refresh the screen with Raise, in that order, so the saved sale and the
 * bindings both reflect the change. Parking, resuming and discarding go through _parked, using the
 * cart's shift and the signed-in cashier, and each is followed by reloading the parked list.
 * Reprint rebuilds the shift's latest completed sale from sales history and hands the finished
 * ticket to _printer. Customer choice, cancellation and cash movements go to _dialogs, while the
 * lock-timer and printer settings apply only after their modal dialogs return true.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Hardware;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Services;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Domain.Reports;
using Belrorel.Pos.Primitives.Ids;
using CatalogItem = Belrorel.Pos.Client.Windows.Sales.CatalogItem;

namespace Belrorel.Pos.Client.Windows.ViewModels;

public sealed partial class SaleViewModel
    : ObservableObject, IActivatable, IDisposable
{
    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? ScanMessage { get; set; }

    [ObservableProperty]
    public partial CategoryId? SelectedCategoryId { get; set; }

    [ObservableProperty]
    public partial bool IsParkedListOpen { get; set; }

    [ObservableProperty]
    public partial int ParkedCount { get; set; }

    [ObservableProperty]
    public partial string? ParkMessage { get; set; }

    [ObservableProperty]
    public partial string AmountDueText { get; set; } = "0.00 MAD";

    [ObservableProperty]
    public partial string? ExchangeText { get; set; }

    [ObservableProperty]
    public partial string? ExchangeCreditText { get; set; }

    [ObservableProperty]
    public partial string? ExchangeExcessText { get; set; }

    [ObservableProperty]
    public partial string? ReceiptMessage { get; set; }

    [ObservableProperty]
    public partial bool IsReprinting { get; set; }

    [ObservableProperty]
    public partial bool IsTrainingMode { get; set; }

    [ObservableProperty]
    public partial bool CanPayCard { get; set; }

    /// <summary>
    /// Changing the customer also raises HasCustomer and CustomerText, so bindings to those values
    /// refresh along with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCustomer))]
    [NotifyPropertyChangedFor(nameof(CustomerText))]
    public partial Customer? Customer { get; set; }

    [ObservableProperty]
    public partial string ShiftIdText { get; set; } = "—";

    [ObservableProperty]
    public partial string StoreCreditText { get; set; } = "0.00 MAD";

    partial void OnSearchTextChanged(string value)
    {
        // Runs whenever SearchText changes and clears any earlier scan feedback, so an old barcode
        // message does not stay on screen over the re-filtered list.
        ScanMessage = null;
        ApplyFilter();
    }

    /// <summary>
    /// TrainingButtonText depends on IsTrainingMode, so it has to be raised here or the button
    /// label keeps showing the old state.
    /// </summary>
    partial void OnIsTrainingModeChanged(bool value) =>
        OnPropertyChanged(nameof(TrainingButtonText));

    partial void OnCustomerChanged(Customer? value)
    {
        // The customer is saved with the current sale, and CanPayStoreCredit is raised again
        // because it depends on the customer. Store credit reloads without being awaited, because
        // partial change hooks return void.
        SaveCurrentSale();
        OnPropertyChanged(nameof(CanPayStoreCredit));
        LoadStoreCreditAsync();
    }

    [RelayCommand]
    private void SelectCategory(CategoryChip? chip)
    {
        if (chip is null) return;
        SelectedCategoryId = chip.Id;
        ApplyFilter();
    }

    /// <summary>
    /// Starts the barcode lookup and returns at once; the discarded task is not awaited.
    /// </summary>
    [RelayCommand]
    private void SubmitSearch() => _ = LookupBarcodeAsync();

    [RelayCommand]
    private void AddToCart(CatalogItem? item)
    {
        // Null or out-of-stock items are ignored without any message. A click adds quantity 1, and
        // GetValueOrDefault gives the type's default price when no unit price is cached for the
        // variant.
        if (item is null || !item.IsInStock) return;
        _cart.AddByVariant(item.VariantId, 1m,
            _unitPrices.GetValueOrDefault(item.VariantId), _taxRule(item.TaxMilli));
        SaveCurrentSale();
        Raise();
    }

    [RelayCommand]
    private void RemoveFromCart(CartLineDisplay? line)
    {
        // Each line command ignores a null line, changes _cart by line id, then saves and raises,
        // like AddToCart.
        if (line is null) return;
        _cart.RemoveLine(line.LineId);
        SaveCurrentSale();
        Raise();
    }

    [RelayCommand]
    private void IncrementQuantity(CartLineDisplay? line)
    {
        if (line is null) return;
        _cart.IncrementQuantity(line.LineId);
        SaveCurrentSale();
        Raise();
    }

    [RelayCommand]
    private void DecrementQuantity(CartLineDisplay? line)
    {
        if (line is null) return;
        _cart.DecrementQuantity(line.LineId);
        SaveCurrentSale();
        Raise();
    }

    [RelayCommand]
    private void DiscountLine(CartLineDisplay? line)
    {
    }

    [RelayCommand]
    private void DiscountOrder()
    {
    }

    [RelayCommand]
    private void ChooseCustomer()
    {
        // The sale is saved and the bindings refreshed after OpenChooseCustomer returns.
        _dialogs.OpenChooseCustomer();
        SaveCurrentSale();
        Raise();
    }

    [RelayCommand]
    private void CancelExchange() => _dialogs.RequestCancelSale();

    [RelayCommand]
    private void ClearCart()
    {
        // Clearing goes through the same cancel request as CancelExchange rather than calling
        // _cart.Clear directly.
        _dialogs.RequestCancelSale();
        Raise();
    }

    [RelayCommand]
    private async Task ParkAsync()
    {
        // An empty cart is never parked.
        if (_cart.IsEmpty) return;
        try
        {
            // The label uses invariant 24-hour time, so a sale parked at 14:05 becomes "Customer
            // 14:05". Two sales parked in the same minute get the same label.
            var label = "Customer " + DateTimeOffset.Now.ToString("HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);
            await _parked.ParkAsync(_cart.ShiftId, label);
            // The cart is cleared only after ParkAsync succeeds. If parking throws, the catch is
            // reached first and the cart stays as it was.
            _cart.Clear();
            ParkMessage = $"Parked ({label}).";
            await RefreshParkedListAsync();
            Raise();
        }
        catch (Exception ex)
        {
            // A park failure is shown through ScanMessage, not ParkMessage.
            ScanMessage = "Park failed.";
            System.Diagnostics.Debug.WriteLine(ex);
        }
    }

    [RelayCommand]
    private async Task ToggleParkedListAsync()
    {
        // The list is reloaded before it is toggled, so opening it shows current data.
        await RefreshParkedListAsync();
        IsParkedListOpen = !IsParkedListOpen;
    }

    [RelayCommand]
    private async Task ResumeAsync(ParkedSaleDisplay? display)
    {
        if (display is null) return;
        try
        {
            // The parked sale is resumed into the cart's current shift and stamped with the
            // signed-in cashier's initials.
            await _parked.ResumeAsync(_cart.ShiftId, WorkstationRunner.CashierInitials(),
                new ParkedSaleId(display.Id));
            await RefreshParkedListAsync();
            // The list stays open only while parked sales remain, so it closes after the last one
            // is resumed.
            IsParkedListOpen = _parkedSales.Count > 0;
            Raise();
        }
        catch (Exception ex)
        {
            ParkMessage = "Resume failed.";
            System.Diagnostics.Debug.WriteLine(ex);
        }
    }

    [RelayCommand]
    private async Task DiscardParkedAsync(ParkedSaleDisplay? display)
    {
        if (display is null) return;
        try
        {
            // A discard records both the cashier id and the initials. A failure is only written to
            // debug output and shows nothing on screen.
            await _parked.DiscardAsync(new ParkedSaleId(display.Id),
                new Belrorel.Pos.Domain.Cashiers.CashierId(WorkstationRunner.CashierId),
                WorkstationRunner.CashierInitials());
            await RefreshParkedListAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
        }
    }

    /// <summary>
    /// Cash and card both open the same tender flow. Training mode is chosen whenever the training
    /// toggle is on.
    /// </summary>
    [RelayCommand] private void PayCash() => OpenTender(IsTrainingMode ? Belrorel.Pos.Domain.Sales.SaleMode.Training : Belrorel.Pos.Domain.Sales.SaleMode.Normal);
    [RelayCommand] private void PayCard() => OpenTender(IsTrainingMode ? Belrorel.Pos.Domain.Sales.SaleMode.Training : Belrorel.Pos.Domain.Sales.SaleMode.Normal);

    [RelayCommand]
    private void ToggleTraining() => IsTrainingMode = !IsTrainingMode;

    [RelayCommand]
    private void Refund() => Raise();

    [RelayCommand]
    private void Logout()
    {
        // The cart is reset before going back to login, so the next cashier starts with an empty
        // sale; SwitchUser does the same.
        ResetCart();
        App.Host.GetRequiredService<INavigator>().Navigate<Login.LoginViewModel>();
    }

    [RelayCommand]
    private void SwitchUser()
    {
        ResetCart();
        App.Host.GetRequiredService<INavigator>().Navigate<Login.LoginViewModel>();
    }

    [RelayCommand]
    private async Task SetLockTimerAsync()
    {
        var dialog = new Views.LockTimerDialog();
        // Nothing changes unless the dialog is accepted.
        if (dialog.ShowDialog() == true)
        {
            try
            {
                // The timeout is saved before the poller is started with a 15-second TimeSpan. A
                // failure in either step is reported through ScanMessage.
                await _settings.SaveLockTimeoutMinutes(dialog.Minutes);
                var poller = App.Host.GetRequiredService<LockTimerPoller>();
                poller.Start(TimeSpan.FromSeconds(15));
                // Zero minutes is reported as auto-lock disabled.
                ScanMessage = dialog.Minutes == 0
                    ? "Auto-lock disabled."
                    : $"Auto-lock set to {dialog.Minutes} min.";
            }
            catch (Exception ex)
            {
                ScanMessage = "Failed to update lock timer.";
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }
    }

    [RelayCommand]
    private async Task ReprintLastAsync()
    {
        // IsReprinting stays true for the whole reprint, and the finally block clears it on every
        // early return and on failure.
        IsReprinting = true;
        ReceiptMessage = null;
        try
        {
            var session = App.Host.GetRequiredService<TillSessionStore>().Current;
            // Without a current till session there is no shift to search, so the reprint stops.
            if (session is null)
            {
                ReceiptMessage = "No till session.";
                return;
            }
            var historyService = App.Host.GetRequiredService<SalesHistoryService>();
            var latest = await historyService.GetLatestCompletedSaleAsync(
                new Belrorel.Pos.Domain.Shifts.ShiftId(session.ShiftId));
            if (latest is null)
            {
                ReceiptMessage = "No recent sale to reprint.";
                return;
            }
            var detail = await historyService.GetSaleDetailAsync(latest.Id);
            if (detail is null)
            {
                ReceiptMessage = "Failed to load sale detail.";
                return;
            }
            // When no settings snapshot is loaded, a merchant with only a name and all other
            // fields null is used instead.
            var merchant = _settings.CurrentSnapshot?.Merchant
                ?? new Belrorel.Pos.Domain.Settings.MerchantSettings("Belrorel", null, null, null, null, null);
            var snap = await _merchant.BuildSnapshotAsync(merchant, 1);
            // Only the header fields from the history summary are copied into a new Sale; Id comes
            // from the detail.
            var sale = new Belrorel.Pos.Domain.Sales.Sale
            {
                Id = detail.Id,
                TicketNumber = latest.TicketNumber,
                ShiftId = latest.ShiftId,
                Mode = latest.Mode,
                Status = latest.Status,
                CreatedAt = latest.CreatedAt,
            };
            // Each history line becomes a SaleItem with ItemId 0. The variant id, quantity, milli
            // amounts, item name and stamped SKU, variant name and barcode come from the line.
            var items = detail.Lines
                .Select(l => new Belrorel.Pos.Domain.Sales.SaleItem(
                    new Belrorel.Pos.Domain.Sales.SaleItemId(l.Id),
                    new Belrorel.Pos.Primitives.Ids.ItemId(0),
                    new Belrorel.Pos.Primitives.Ids.ItemVariantId(l.VariantId),
                    l.Quantity,
                    l.UnitPriceMilli,
                    l.TaxMilli,
                    l.LineTotalMilli,
                    l.ItemName)
                {
                    StampedVariantSku = l.VariantSku,
                    StampedVariantName = l.VariantName,
                    StampedBarcode = l.VariantBarcode,
                })
                .ToList();
            // No staff is passed and all price, tax and total overrides are null. Payments,
            // customer name and order number come from history.
            var ticket = _ticketBuilder.BuildFinalizeTicket(
                sale, items, detail.Payments, snap,
                staff: null,
                customerName: detail.CustomerName,
                orderNumber: latest.OrderNumber,
                overrideUnitPricesMilli: null,
                overrideTaxesMilli: null,
                overrideGrandTotalMilli: null);
            _printer.Print(ticket);
            // The message uses the TKT- prefix with the stored ticket number, for example TKT-42.
            ReceiptMessage = $"Reprinted TKT-{latest.TicketNumber}.";
        }
        catch (Exception ex)
        {
            ReceiptMessage = "Reprint failed.";
            System.Diagnostics.Debug.WriteLine(ex);
        }
        finally
        {
            IsReprinting = false;
        }
    }

    [RelayCommand]
    private void OpenPrinterSettings()
    {
        var dialog = new Views.PrinterSettingsDialog();
        if (dialog.ShowDialog() == true)
        {
            // Generic text mode ignores the device name. Otherwise ESC/POS is bound to the device
            // chosen in the dialog, and that name is also shown in ReceiptMessage.
            if (dialog.UseGenericTextMode)
            {
                _printerMode.UseGenericText();
            }
            else
            {
                _printerMode.UseEscPos(dialog.DeviceName);
            }
            ReceiptMessage = dialog.UseGenericTextMode
                ? "Printer: Generic Text / PDF."
                : $"Printer: {dialog.DeviceName}.";
        }
    }

    /// <summary>
    /// Pay-in, pay-out, drop and no-sale only open their dialogs, and do not save the sale or
    /// refresh the cart here.
    /// </summary>
    [RelayCommand] private void PayIn() => _dialogs.OpenPayIn();
    [RelayCommand] private void PayOut() => _dialogs.OpenPayOut();
    [RelayCommand] private void Drop() => _dialogs.OpenDrop();
    [RelayCommand] private void NoSale() => _dialogs.OpenNoSale();
}
