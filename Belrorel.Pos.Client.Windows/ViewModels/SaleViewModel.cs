/*
 * Runs the till's sale screen. It keeps the cart in a SaleBuilder priced with the injected tax
 * rates in US dollars, and it exposes formatted totals, status text and observable collections for
 * the view to bind to. Subscription changes and catalog-sync progress can arrive on any thread, so
 * both are moved onto the WPF dispatcher before they touch state. Activation re-reads the session,
 * starts a clock-status load and asks for a catalog reload. Reloads are serialized through one
 * RunCatalogLoadsAsync loop that loads the catalog, then parked sales, then a pending saved sale.
 * Dispose unhooks the events and stops further reloads.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Customers;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Staff;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

public partial class SaleViewModel : ObservableObject, IActivatable, IDisposable
{
    private readonly ClientDbContext _context;
    private readonly ITaxRates _taxRates;
    private readonly SessionState _session;
    private readonly NavigationService _navigation;
    private readonly Func<SaleViewModel, CashPaymentViewModel> _cashPaymentFactory;
    private readonly Func<SaleViewModel, CardPaymentViewModel> _cardPaymentFactory;
    private readonly Func<Domain.Common.CashEventType, CashEventViewModel> _cashEventFactory;
    private readonly CatalogSyncService? _catalogSync;
    private readonly TerminalSession? _terminal;
    private readonly IManagerApproval? _managerOverride;
    private readonly StoreReceiptTextStore? _storeSettings;
    private readonly IDiscountPrompt? _discountPrompt;
    private readonly ICustomerPrompt? _customerPrompt;
    private readonly ReceiptReprinter? _reprinter;
    private readonly Func<PrinterSettingsViewModel>? _printerSettingsFactory;
    private readonly CurrentSaleStore? _currentSale;
    private readonly TillAuditLog? _audit;
    private readonly IEntryPrompt? _entryPrompt;
    private readonly IVariantPrompt? _variantPrompt;
    private readonly TimeClock? _timeClock;
    private readonly ITillApi? _tillApi;
    private readonly Sync.SyncStatus? _syncStatus;
    private readonly InactivityLockSettings? _lockSettings;
    /// <summary>
    /// The working cart. ExchangeApplied, ExchangeExcess and AmountDue all read its Total, so they
    /// change whenever the cart does.
    /// </summary>
    private SaleBuilder _builder;
    private Dictionary<ProductId, OpenPriceProduct> _openPrice = new();
    private QuickKeyLayoutSnapshot? _quickKeyLayout;
    private Dictionary<ProductId, Product> _activeProducts = new();
    private Dictionary<ProductId, IReadOnlyList<ProductVariant>> _activeVariants = new();
    private string? _selectedQuickKeyPageId;
    private bool _quickKeysShownOnce;
    private bool _restorePending;
    private bool _restoring;
    /// <summary>
    /// The most recent catalog-load loop, or null before the first request. RequestCatalogReload
    /// checks it so that only one loop runs at a time.
    /// </summary>
    private Task? _catalogLoad;
    /// <summary>
    /// Set when a reload is asked for while a loop is still running. The loop checks it after each
    /// pass and runs again, so several requests made during one pass cost only one extra pass.
    /// </summary>
    private bool _catalogReloadPending;
    private bool _disposed;
    private List<CatalogItem> _allItems = new();
    private List<CatalogItem> _productItems = new();
    /// <summary>
    /// Keyed case-insensitively, so "ab12" and "AB12" find the same item.
    /// </summary>
    private Dictionary<string, CatalogItem> _byCode = new(StringComparer.OrdinalIgnoreCase);

    internal SaleBuilder Builder => _builder;

    /// <summary>
    /// Returns a completed task when no load has started, so callers can await it at any time
    /// without a null check.
    /// </summary>
    internal Task CatalogLoaded => _catalogLoad ?? Task.CompletedTask;

    /// <summary>
    /// ShowAllItems is the negation of this flag, so every change also raises a notification for
    /// ShowAllItems.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAllItems))]
    private bool _showQuickKeys;

    [ObservableProperty]
    private bool _hasQuickKeys;

    [ObservableProperty]
    private string? _staleCatalogText;

    [ObservableProperty]
    private string? _clockStatusText;

    [ObservableProperty]
    private string _subtotalText = "$0.00";

    [ObservableProperty]
    private string _discountText = string.Empty;

    [ObservableProperty]
    private bool _hasDiscount;

    [ObservableProperty]
    private string _taxText = "$0.00";

    [ObservableProperty]
    private string _totalText = "$0.00";

    [ObservableProperty]
    private string _cashierName = string.Empty;

    [ObservableProperty]
    private bool _canPay;

    [ObservableProperty]
    private bool _salesBlocked;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _scanMessage;

    [ObservableProperty]
    private CategoryId? _selectedCategoryId;

    [ObservableProperty]
    private bool _isParkedListOpen;

    [ObservableProperty]
    private int _parkedCount;

    [ObservableProperty]
    private string? _parkMessage;

    [ObservableProperty]
    private string _amountDueText = "$0.00";

    [ObservableProperty]
    private string? _exchangeText;

    [ObservableProperty]
    private string? _exchangeCreditText;

    [ObservableProperty]
    private string? _exchangeExcessText;

    [ObservableProperty]
    private string? _receiptMessage;

    [ObservableProperty]
    private bool _isReprinting;

    [ObservableProperty]
    private bool _isTrainingMode;

    [ObservableProperty]
    private bool _canPayCard;

    /// <summary>
    /// Changing the customer also raises notifications for HasCustomer and CustomerText, which are
    /// both derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCustomer), nameof(CustomerText))]
    private Domain.Customers.Customer? _customer;

    [ObservableProperty]
    private string _shiftIdText = "—";

    public ObservableCollection<CatalogItem> Catalog { get; } = new();
    public ObservableCollection<CategoryChip> Categories { get; } = new();
    public ObservableCollection<CartLineDisplay> Cart { get; } = new();
    public ObservableCollection<TaxLineDisplay> TaxLines { get; } = new();
    public ObservableCollection<ParkedSaleDisplay> ParkedSales { get; } = new();
    public ObservableCollection<QuickKeyPageDisplay> QuickKeyPages { get; } = new();
    public ObservableCollection<QuickKeyTile> QuickKeyTiles { get; } = new();
    public bool ShowAllItems => !ShowQuickKeys;

    /// <summary>
    /// Called fire-and-forget from OnActivated, so any failure blanks the text instead of escaping.
    /// The text is also null when there is no time clock or no signed-in employee.
    /// </summary>
    private async Task LoadClockStatusAsync()
    {
        if (_timeClock is null || _session.CurrentEmployee is not { } employee)
        {
            ClockStatusText = null;
            return;
        }
        try
        {
            var status = await _timeClock.LocalStatusAsync(employee.Id, CancellationToken.None);
            // For example, a ClockedIn status with Since set shows "Clocked in since 2:05 PM" in
            // local time. Without Since it shows "Clocked in". Any state other than ClockedIn or
            // OnBreak shows "Not clocked in".
            ClockStatusText = status.State switch
            {
                ClockState.ClockedIn => $"Clocked in{(status.Since is { } since ? $" since {since.ToLocalTime():h:mm tt}" : string.Empty)}",
                ClockState.OnBreak => "On a break",
                _ => "Not clocked in",
            };
        }
        catch (Exception)
        {
            ClockStatusText = null;
        }
    }

    public string TrainingButtonText => IsTrainingMode ? "End training" : "Training";

    /// <summary>
    /// Filters as the cashier types and clears any earlier scan feedback, so an old barcode message
    /// does not stay on screen over the re-filtered list.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ScanMessage = null;
        ApplyFilter();
    }

    /// <summary>TrainingButtonText depends on IsTrainingMode, so it is raised here.</summary>
    partial void OnIsTrainingModeChanged(bool value) => OnPropertyChanged(nameof(TrainingButtonText));

    /// <summary>
    /// The customer is saved with the current sale, CanPayStoreCredit is raised again because it
    /// depends on the customer, and the customer's store credit loads without being awaited.
    /// </summary>
    partial void OnCustomerChanged(Domain.Customers.Customer? value)
    {
        SaveCurrentSale();
        OnPropertyChanged(nameof(CanPayStoreCredit));
        _ = LoadStoreCreditAsync();
    }

    public bool HasCustomer => Customer is not null;

    public string CustomerText => Customer?.DisplayName ?? "Add customer";

    public ExchangeCredit? Exchange { get; private set; }

    public bool HasExchange => Exchange is not null;

    /// <summary>
    /// With no exchange this is zero in the cart's own currency, so the subtraction in AmountDue
    /// never mixes currencies.
    /// </summary>
    public Money ExchangeApplied => Exchange?.AppliedTo(_builder.Total) ?? Money.Zero(_builder.Total.Currency);

    public Money ExchangeExcess => Exchange?.ExcessOver(_builder.Total) ?? Money.Zero(_builder.Total.Currency);

    /// <summary>
    /// For example, if the total is $50.00, the exchange covers $20.00 and stored value covers
    /// $10.00, then $20.00 remains due.
    /// </summary>
    public Money AmountDue => _builder.Total - ExchangeApplied - StoredValueApplied;

    public const string PendingCardMessage = "A card payment was started for this sale and hasn't been checked yet. Press Card to check it before taking payment.";

    public const string TrainingCashOnlyMessage = "Training is cash only: no real card charges.";

    /// <summary>
    /// Tenders such as a gift card or store credit that are held against this sale.
    /// </summary>
    private readonly List<HeldTender> _held = new();

    [ObservableProperty]
    private string _storeCreditText = string.Empty;

    public const string HeldTenderLockedMessage = "A gift card or store credit is applied. Remove it to change the sale.";

    public SaleViewModel(
        ClientDbContext context,
        ITaxRates taxRates,
        SessionState session,
        NavigationService navigation,
        Func<SaleViewModel, CashPaymentViewModel> cashPaymentFactory,
        Func<SaleViewModel, CardPaymentViewModel> cardPaymentFactory,
        Func<Domain.Common.CashEventType, CashEventViewModel> cashEventFactory,
        CatalogSyncService? catalogSync = null,
        TerminalSession? terminal = null,
        IManagerApproval? managerOverride = null,
        IDiscountPrompt? discountPrompt = null,
        ICustomerPrompt? customerPrompt = null,
        ReceiptReprinter? reprinter = null,
        Func<PrinterSettingsViewModel>? printerSettingsFactory = null,
        CurrentSaleStore? currentSale = null,
        TillAuditLog? audit = null,
        IEntryPrompt? entryPrompt = null,
        TimeClock? timeClock = null,
        ITillApi? tillApi = null,
        Sync.SyncStatus? syncStatus = null,
        InactivityLockSettings? lockSettings = null,
        StoreReceiptTextStore? storeSettings = null,
        IVariantPrompt? variantPrompt = null)
    {
        _variantPrompt = variantPrompt;
        _storeSettings = storeSettings;
        _lockSettings = lockSettings;
        _tillApi = tillApi;
        _syncStatus = syncStatus;
        _timeClock = timeClock;
        _audit = audit;
        _entryPrompt = entryPrompt;
        _currentSale = currentSale;
        // A saved sale is restored only when a CurrentSaleStore was supplied. RunCatalogLoadsAsync
        // checks this flag after loading the catalog and parked sales.
        _restorePending = currentSale is not null;
        _reprinter = reprinter;
        _printerSettingsFactory = printerSettingsFactory;
        _context = context;
        _taxRates = taxRates;
        _session = session;
        _navigation = navigation;
        _cashPaymentFactory = cashPaymentFactory;
        _cardPaymentFactory = cardPaymentFactory;
        _cashEventFactory = cashEventFactory;
        _managerOverride = managerOverride;
        _discountPrompt = discountPrompt;
        _customerPrompt = customerPrompt;
        // Every view model starts with an empty cart in US dollars.
        _builder = new SaleBuilder(_taxRates, Currency.Usd);
        CashierName = _session.CurrentEmployee?.DisplayName ?? "Unknown";
        IsTrainingMode = _session.IsTrainingMode;
        // Shows "—" when no shift is open. OnActivated refreshes this the same way.
        ShiftIdText = _session.CurrentShift?.Id.ToString() ?? "—";
        _catalogSync = catalogSync;
        if (_catalogSync is not null)
        {
            _catalogSync.ProgressChanged += OnCatalogSyncProgress;
        }

        _terminal = terminal;
        if (_terminal is not null)
        {
            _terminal.SubscriptionChanged += OnSubscriptionChanged;
            // Seeded from the terminal's current state so the screen is correct before the first
            // SubscriptionChanged event fires.
            SalesBlocked = _terminal.SalesBlocked;
        }
    }

    /// <summary>
    /// Runs each time the screen is shown. The shift and training mode may have changed while the
    /// screen was away, so both are read again from the session.
    /// </summary>
    public void OnActivated()
    {
        ShiftIdText = _session.CurrentShift?.Id.ToString() ?? "—";
        IsTrainingMode = _session.IsTrainingMode;
        _ = LoadClockStatusAsync();
        RequestCatalogReload();
    }

    /// <summary>
    /// Safe to call more than once. Setting _disposed also turns RequestCatalogReload into a no-op
    /// and ends a running reload loop after its current pass.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_catalogSync is not null)
        {
            _catalogSync.ProgressChanged -= OnCatalogSyncProgress;
        }

        if (_terminal is not null)
        {
            _terminal.SubscriptionChanged -= OnSubscriptionChanged;
        }
    }

    /// <summary>
    /// The event may be raised off the UI thread. Apply runs inline when already on the dispatcher
    /// or when there is no WPF application; otherwise it is queued with BeginInvoke.
    /// </summary>
    private void OnSubscriptionChanged(object? sender, EventArgs e)
    {
        void Apply()
        {
            // A missing terminal counts as not blocked. The cart is refreshed after the flag
            // changes.
            SalesBlocked = _terminal?.SalesBlocked ?? false;
            RefreshCart();
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Apply();
            return;
        }

        dispatcher.BeginInvoke(Apply);
    }

    private void OnCatalogSyncProgress(object? sender, CatalogSyncProgress progress)
    {
        // Only a sync that actually applied rows triggers a reload. Progress from other phases, or
        // an applied batch with zero rows, is ignored.
        if (progress.Phase != CatalogSyncPhase.Applied || progress.AppliedCount == 0)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RequestCatalogReload();
            return;
        }

        dispatcher.BeginInvoke(RequestCatalogReload);
    }

    private void RequestCatalogReload()
    {
        if (_disposed)
        {
            return;
        }

        // If a load is still running, the request is only recorded. The running loop sees the flag
        // and does one more pass.
        var running = _catalogLoad;
        if (running is not null && !running.IsCompleted)
        {
            _catalogReloadPending = true;
            return;
        }

        _catalogLoad = RunCatalogLoadsAsync();
    }

    /// <summary>
    /// Each pass loads the catalog, then parked sales, then the saved sale if a restore is pending,
    /// in that order.
    /// </summary>
    private async Task RunCatalogLoadsAsync()
    {
        do
        {
            // The flag is cleared at the start of the pass rather than the end, so a request that
            // arrives during this pass still triggers another one.
            _catalogReloadPending = false;
            try
            {
                await LoadCatalogAsync();
                await LoadParkedAsync();
                if (_restorePending)
                {
                    await RestoreCurrentSaleAsync();
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed context ends the loop for good. Any other exception is swallowed so
                // that the loop condition is still checked and the task behind CatalogLoaded does
                // not fault.
                break;
            }
            catch (Exception)
            {
            }
        }
        while (_catalogReloadPending && !_disposed);
    }
}
