/*
 * Starts the till as a single WPF process and builds the generic host before any screen appears.
 * OnStartup claims a named mutex, then builds the host from ConfigureServices. Next it opens and
 * upgrades the local SQLite file and loads tax rates. It restores the activated terminal into
 * SessionState, or clears a credential whose terminal is gone. Only after that does it start
 * hosted services, pick the first screen, show the window and arm the idle lock. Database-using
 * singletons get a function that builds a fresh ClientDbContext on the same client.db, while
 * screens get their context from a child scope that NavigationService creates.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorel.Pos.Application;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Customers;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Payments;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Printing.EscPos;
using Belrorel.Pos.Client.Windows.Receipts;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Shifts;
using Belrorel.Pos.Client.Windows.Staff;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows;

/// <summary>
/// Application entry point: composes the generic host and the dependency-injection container, the
/// single allowed composition root.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Every process that opens a Mutex with this name gets the same system object, which is how a
    /// second launch finds out that one is already running.
    /// </summary>
    public const string SingleInstanceMutexName = "Belrorel.Pos.Client.Windows";

    /// <summary>
    /// Stays null until OnStartup gets past the single-instance check, so Services throws if it is
    /// read before the host is built, and OnExit skips stopping when a second launch quit early.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Held for the whole life of the process so the named mutex stays alive, and disposed last in
    /// OnExit, after the host has stopped.
    /// </summary>
    private Mutex? _singleInstance;

    public IServiceProvider Services => _host!.Services;

    /// <summary>
    /// Hides the base Current with a cast to App, so callers can reach Services without casting
    /// themselves.
    /// </summary>
    public new static App Current => (App)System.Windows.Application.Current;

    /// <summary>
    /// Because this override is async void, WPF does not wait for it. The main window appears only
    /// after the database work and the host start have finished, and the inactivity lock is armed
    /// after that.
    /// </summary>
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        // With initiallyOwned true, createdNew comes back false when another process already
        // created the name, and in that case this handle does not own the mutex.
        _singleInstance = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out bool createdNew);
        if (!createdNew)
        {
            System.Windows.MessageBox.Show(
                "DalteVex is already open on this computer.",
                "DalteVex",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            // The duplicate instance drops its own handle and returns before base.OnStartup, so no
            // host, database or window is ever created. OnExit then finds _host null.
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // AddDebug adds debugger output on top of the default logging providers. Build calls
        // ConfigureServices here, so every registration below runs once, at this point.
        _host = Host.CreateDefaultBuilder()
            .ConfigureLogging(logging => logging.AddDebug())
            .ConfigureServices(ConfigureServices)
            .Build();

        // Resolved from the root provider as a singleton. The same instance is later asked for
        // IsActivated and raises Deactivated, so clearing it here affects the screen chosen below.
        TerminalSession terminalSession = _host.Services.GetRequiredService<TerminalSession>();

        // Open and upgrade the local cache before anything reads it (sign-in checks the local
        // cashier list, and sync queues changes as they happen).
        try
        {
            using IServiceScope scope = _host.Services.CreateScope();
            // The scope exists only for this try block, so the context used for the upgrade and
            // loading is disposed before hosted services start using their own contexts.
            ClientDbContext ctx = scope.ServiceProvider.GetRequiredService<ClientDbContext>();
            ILogger<App> logger = scope.ServiceProvider.GetRequiredService<ILogger<App>>();
            // Has to run before ReloadAsync and LoadAsync, because both read tables that the
            // initializer creates or upgrades.
            await ClientDatabaseInitializer.InitializeAsync(ctx, logger);
            // LocalTaxRates is the same singleton registered as ITaxRates, so this reload fills
            // the rates the application layer sees before any sale is rung up.
            await _host.Services.GetRequiredService<LocalTaxRates>().ReloadAsync(ctx);

            // A stored credential can name a terminal that the local database does not hold. In
            // that case the session is cleared instead of carrying an unknown terminal into
            // sign-in.
            TerminalId? activatedTerminal = terminalSession.TerminalId;
            if (activatedTerminal is not null)
            {
                TerminalContext? terminal =
                    await LocalTerminalIdentity.LoadAsync(ctx, activatedTerminal.Value);
                if (terminal is null)
                {
                    logger.LogWarning(
                        "Terminal credential has no matching local terminal {TerminalId}; activation required",
                        activatedTerminal.Value);
                    terminalSession.Clear();
                }
                else
                {
                    // Fills the shared SessionState with merchant, location and terminal before
                    // any hosted service or screen reads it.
                    _host.Services.GetRequiredService<SessionState>()
                        .SetTerminalContext(terminal.Merchant, terminal.Location, terminal.Terminal);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in the upgrade, the tax reload or the terminal lookup ends the process
            // with exit code 1. The host is never started, so no background service runs against a
            // database that failed to open.
            System.Windows.MessageBox.Show(
                "The local database could not be opened or upgraded:\n\n" + ex.Message,
                "DalteVex",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Starts the hosted services in registration order: TerminalStatusRefresher, SyncEngine,
        // CatalogSyncService, then PrinterStatusMonitor.
        await _host.StartAsync();

        NavigationService navigation = _host.Services.GetRequiredService<NavigationService>();
        // BeginInvoke moves the handler onto the UI dispatcher, so clearing the terminal context
        // and navigating back to activation run on the UI thread whichever thread raises
        // Deactivated.
        terminalSession.Deactivated += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            _host.Services.GetRequiredService<SessionState>().ClearTerminalContext();
            navigation.NavigateTo<ActivationViewModel>();
        }));

        // Chooses the first screen from the session state after the check above. A credential
        // cleared there leads to activation, not to cashier sign-in.
        if (terminalSession.IsActivated)
            navigation.NavigateTo<LoginViewModel>();
        else
            navigation.NavigateTo<ActivationViewModel>();

        // MainWindow is a singleton, and it is shown only after the first NavigateTo, so it opens
        // already showing a screen.
        _host.Services.GetRequiredService<MainWindow>().Show();
        await StartInactivityLockAsync();
    }

    /// <summary>
    /// Wires the inactivity auto-lock: any keyboard, mouse-click, touch or wheel input anywhere in
    /// the app counts as activity, and the idle check runs on a slow timer. The lock applies only
    /// while the sale screen is showing and no dialog window is open.
    /// </summary>
    private async Task StartInactivityLockAsync()
    {
        // Loads the stored settings through the settings object's own context factory before
        // InactivityLock reads them.
        InactivityLockSettings settings = _host!.Services.GetRequiredService<InactivityLockSettings>();
        await settings.LoadAsync();

        MainViewModel shell = _host.Services.GetRequiredService<MainViewModel>();
        // The canLock predicate is true only while the shell shows a SaleViewModel and
        // Windows.Count is at most one, meaning no window other than the main one is open. lockNow
        // does nothing if the current screen is no longer a sale when it runs.
        var inactivity = new InactivityLock(
            _host.Services.GetRequiredService<SessionState>(),
            settings,
            canLock: () => shell.CurrentViewModel is SaleViewModel && Windows.Count <= 1,
            lockNow: () => (shell.CurrentViewModel as SaleViewModel)?.LockForInactivity());

        // PreProcessInput sees every input on the UI thread before routing. Plain mouse moves are
        // MouseEventArgs, not MouseButtonEventArgs, so hovering does not count as activity.
        // Keyboard focus changes do count, because their args derive from KeyboardEventArgs. Wheel
        // args are listed separately because they are not button args.
        System.Windows.Input.InputManager.Current.PreProcessInput += (_, args) =>
        {
            if (args.StagingItem.Input is System.Windows.Input.KeyboardEventArgs or
                System.Windows.Input.MouseButtonEventArgs or
                System.Windows.Input.TouchEventArgs or
                System.Windows.Input.MouseWheelEventArgs)
            {
                inactivity.NoteActivity();
            }
        };

        // A DispatcherTimer ticks on the UI thread, so CheckNow and NoteActivity never run at the
        // same time. In this code CheckNow is called only on these 15-second ticks.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        timer.Tick += (_, _) => inactivity.CheckNow();
        timer.Start();
    }

    /// <summary>
    /// The host is stopped and disposed before the mutex handle is released, so a new launch is
    /// still refused while background services are shutting down.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        if (_host is not null)
        {
            // Blocks until the hosted services have stopped. Running the stop on the thread pool
            // keeps their continuations off the UI thread that is waiting here.
            IHost host = _host;
            Task.Run(() => host.StopAsync()).GetAwaiter().GetResult();
            _host.Dispose();
        }
        _singleInstance?.Dispose();

        base.OnExit(e);
    }

    /// <summary>
    /// This is the only place services are registered. Root singletons never hold a scoped
    /// ClientDbContext: they either take a function that makes a new context, or resolve screens
    /// through NavigationService.CreateChildScope.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddApplication();

        // AddDbContext registers the context as scoped, so each child scope gets its own context,
        // and all of them open the same client.db file.
        services.AddDbContext<ClientDbContext>(options =>
            options.UseSqlite($"Data Source={ResolveClientDbPath()}"));

        // Session is single-user and shared across scoped navigation view-models.
        services.AddSingleton<SessionState>();

        // Shared by the cashier's Settings screen and the inactivity-lock service.
        services.AddSingleton(_ => new InactivityLockSettings(
            () => new ClientDbContext(
                new DbContextOptionsBuilder<ClientDbContext>()
                    .UseSqlite($"Data Source={ResolveClientDbPath()}")
                    .Options)));

        // PIN hashing and verification.
        services.AddScoped<PinAuthenticator>();

        // Manager override is requested by a cashier operation but approved by another active
        // employee. The approval UI is resolved lazily because it needs its own DbContext scope.
        services.AddTransient<ManagerOverrideViewModel>();
        // Every approval request calls the function, which resolves a fresh
        // ManagerOverrideViewModel from a new child scope. So no approval dialog reuses the
        // context of an earlier one.
        services.AddSingleton<ManagerOverrideService>(sp => new ManagerOverrideService(() =>
            sp.GetRequiredService<NavigationService>()
                .CreateChildScope()
                .ServiceProvider
                .GetRequiredService<ManagerOverrideViewModel>()));
        // Forwards the interface to the same singleton, so code asking for IManagerApproval and
        // code asking for ManagerOverrideService share one object.
        services.AddSingleton<IManagerApproval>(sp => sp.GetRequiredService<ManagerOverrideService>());

        // Terminal authority: the DPAPI-backed secret store, the terminal session and sign-in.
        services.AddSingleton<ISecretStore>(new DpapiSecretStore(ResolveDataDirectory()));
        services.AddSingleton<TerminalSession>();
        // FromEnvironment is evaluated once, while ConfigureServices runs, and its result is
        // registered as a fixed instance for the rest of the process.
        services.AddSingleton(BelrorelAuthOptions.FromEnvironment());
        // Sets a 30-second timeout on this named client instead of the HttpClient default of 100
        // seconds.
        services.AddHttpClient("Belrorel.Auth", client =>
            client.Timeout = TimeSpan.FromSeconds(30));
        services.AddSingleton<IBelrorelSignIn, BelrorelSignIn>();

        // The credential handler attaches the current device identity to sync requests.
        services.AddTransient<TerminalCredentialHandler>();
        // A singleton, so activation state kept by the service survives moving between screens,
        // while ActivationViewModel is transient and starts fresh on every navigation.
        services.AddSingleton<TerminalActivationService>();
        services.AddHostedService<TerminalStatusRefresher>();
        services.AddTransient<ActivationViewModel>();

        // Sync broadcasts pass outcomes to every open POS screen (staff and tax refreshes on the
        // sign-in screen) and feeds the state banner and offline-queue warning.
        services.AddSingleton<Sync.SyncStatus>();

        // The background signal that wakes SyncEngine the moment an outbox row is queued.
        services.AddSingleton<OutboxSignal>();

        // Back end HTTP client for sync. Base URL comes from the resolved server address.
        services.AddHttpClient("Belrorel.Pos.Sync", client =>
                client.BaseAddress = new Uri(ResolveBackendBaseUrl()))
            .AddHttpMessageHandler<TerminalCredentialHandler>();
        // Runs for the life of the host. It starts only when StartAsync is called in OnStartup,
        // after the database has been upgraded.
        services.AddHostedService<SyncEngine>();

        // Catalog pull, run as a hosted service.
        services.AddSingleton<ICatalogApiClient, CatalogApiClient>();
        services.AddSingleton<CatalogSyncService>();
        // Forwards the hosted service to the registered singleton. Without this, AddHostedService
        // would build a second CatalogSyncService separate from the one other code resolves.
        services.AddHostedService(sp => sp.GetRequiredService<CatalogSyncService>());

        // Resolved once and shown once in OnStartup, and it shares the singleton MainViewModel
        // that the inactivity lock inspects.
        services.AddSingleton<MainWindow>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<NavigationService>();
        // Transient, so every return to sign-in builds a new LoginViewModel with no PIN or error
        // left over from before.
        services.AddTransient<LoginViewModel>();

        // Local tax rates, also serving as the application's ITaxRates.
        services.AddSingleton<LocalTaxRates>();
        // Same forwarding as the override service: ITaxRates consumers see the rates that
        // OnStartup reloaded into LocalTaxRates.
        services.AddSingleton<ITaxRates>(sp => sp.GetRequiredService<LocalTaxRates>());

        // These three prompts hold no DbContext, so they can be root singletons without a child
        // scope.
        services.AddSingleton<IDiscountPrompt, DiscountPrompt>();
        services.AddSingleton<IEntryPrompt, EntryPrompt>();
        services.AddSingleton<IVariantPrompt, VariantPrompt>();

        // The cashier's customer directory. Scoped, like login: the dialog's DbContext lives only
        // while it is open.
        services.AddScoped<CustomerDirectory>();
        // The prompt stays a singleton, but each call builds a new child scope and resolves the
        // scoped CustomerDirectory from it, so each dialog gets its own context.
        services.AddSingleton<ICustomerPrompt>(sp => new CustomerPrompt(
            () => sp.GetRequiredService<NavigationService>()
                .CreateChildScope()
                .ServiceProvider
                .GetRequiredService<CustomerDirectory>()));

        // Crash-safe, append-only current-sale history. The factory gives one short-lived
        // context per write.
        services.AddSingleton<CurrentSaleStore>(new CurrentSaleStore(
            () => new ClientDbContext(
                new DbContextOptionsBuilder<ClientDbContext>()
                    .UseSqlite($"Data Source={ResolveClientDbPath()}")
                    .Options),
            CurrentSaleStore.ProcessRunId));

        // Like the stores around it, the audit log gets a function that builds a new context on
        // client.db instead of a scoped context, which a root singleton could not hold.
        services.AddSingleton(sp => new TillAuditLog(
            () => new ClientDbContext(
                new DbContextOptionsBuilder<ClientDbContext>()
                    .UseSqlite($"Data Source={ResolveClientDbPath()}")
                    .Options),
            sp.GetRequiredService<SessionState>()));

        // The same ITillApi instance is handed to TimeClock and GiftCardLoadBalances below.
        services.AddSingleton<ITillApi, TillApiClient>();

        // The cashier's attendance: clock in/out of the by-staff-member shift.
        services.AddSingleton(sp => new TimeClock(
            () => new ClientDbContext(
                new DbContextOptionsBuilder<ClientDbContext>()
                    .UseSqlite($"Data Source={ResolveClientDbPath()}")
                    .Options),
            sp.GetRequiredService<SessionState>(),
            sp.GetRequiredService<ITillApi>()));

        // Gift-card balance cache, refreshed through the till API.
        services.AddSingleton(sp => new GiftCardLoadBalances(
            () => new ClientDbContext(
                new DbContextOptionsBuilder<ClientDbContext>()
                    .UseSqlite($"Data Source={ResolveClientDbPath()}")
                    .Options),
            sp.GetRequiredService<ITillApi>(),
            sp.GetRequiredService<OutboxSignal>(),
            sp.GetRequiredService<Sync.SyncStatus>()));

        // Transient, so each navigation to the sale screen gets a fresh view-model.
        services.AddTransient<SaleViewModel>();
        services.AddTransient<RefundLookupViewModel>();

        // Each payment screen resolves its DbContext from its own child scope, so the point of
        // sale's long-lived scope never accumulates change detection over a whole sale.
        services.AddSingleton<Func<SaleViewModel, CashPaymentViewModel>>(sp => sale =>
        {
            // The child scope supplies only the ClientDbContext. Every other dependency comes from
            // the root provider and is shared across screens.
            IServiceScope scope = sp.GetRequiredService<NavigationService>().CreateChildScope();
            // The cash screen receives both the receipt-delivery factory and the card factory, so
            // it can finish the sale or hand the rest of the balance over to card payment.
            return new CashPaymentViewModel(
                sale,
                scope.ServiceProvider.GetRequiredService<ClientDbContext>(),
                sp.GetRequiredService<SessionState>(),
                sp.GetRequiredService<NavigationService>(),
                sp.GetRequiredService<Func<SaleViewModel, Transaction, ReceiptDeliveryViewModel>>(),
                sp.GetRequiredService<Func<SaleViewModel, Money?, CardPaymentViewModel>>(),
                sp.GetRequiredService<OutboxSignal>());
        });

        // Registered as a concrete type because the card screen factory asks for PaymentsApiClient
        // directly, not through an interface.
        services.AddSingleton<PaymentsApiClient>();

        // The card screen itself. cashPortion is the split-tender balance (from the cash screen).
        services.AddSingleton<Func<SaleViewModel, Money?, CardPaymentViewModel>>(sp => (sale, cashPortion) =>
        {
            IServiceScope scope = sp.GetRequiredService<NavigationService>().CreateChildScope();
            // cashPortion is the amount already covered by the cash screen. The whole-sale card
            // factory below calls this one with null, so a plain card sale is the null case.
            return new CardPaymentViewModel(
                sale,
                scope.ServiceProvider.GetRequiredService<ClientDbContext>(),
                sp.GetRequiredService<SessionState>(),
                sp.GetRequiredService<NavigationService>(),
                sp.GetRequiredService<PaymentsApiClient>(),
                sp.GetRequiredService<Func<SaleViewModel, Transaction, ReceiptDeliveryViewModel>>(),
                cashPortion,
                sp.GetRequiredService<CurrentSaleStore>(),
                sp.GetRequiredService<IManagerApproval>(),
                sp.GetRequiredService<ILogger<CardPaymentViewModel>>(),
                sp.GetRequiredService<TillAuditLog>());
        });

        // The card screen for a whole-sale card payment, with no cash portion.
        services.AddSingleton<Func<SaleViewModel, CardPaymentViewModel>>(sp =>
            sale => sp.GetRequiredService<Func<SaleViewModel, Money?, CardPaymentViewModel>>()(sale, null));
        // Builds the refund screen from an original transaction. Earlier refunds are read from the
        // database once, here, before the view-model exists.
        services.AddSingleton<Func<Transaction, RefundBuildingViewModel>>(sp => transaction =>
        {
            // A child scope keeps refund history queries off the long-lived POS scope.
            ClientDbContext ctx = sp.GetRequiredService<NavigationService>()
                .CreateChildScope()
                .ServiceProvider
                .GetRequiredService<ClientDbContext>();
            // Example: if two earlier refunds took quantities 1 and 1 of line A, the result is {A:
            // 2}. A line never refunded is absent from the dictionary, and refund rows with no
            // original line are filtered out.
            var alreadyRefunded = LoadAlreadyRefundedQuantities(ctx, transaction.Id);
            // The completion-screen factory is passed in, so the building screen can move on to
            // completion without touching the container itself.
            return new RefundBuildingViewModel(
                transaction,
                alreadyRefunded,
                sp.GetRequiredService<NavigationService>(),
                sp.GetRequiredService<Func<RefundBuildingViewModel, RefundCompletionViewModel>>());
        });

        services.AddSingleton<Func<RefundBuildingViewModel, RefundCompletionViewModel>>(sp => building =>
        {
            // The completion screen gets its own child-scope DbContext rather than sharing
            // NavigationService's long-lived scope.
            ClientDbContext ctx = sp.GetRequiredService<NavigationService>()
                .CreateChildScope()
                .ServiceProvider
                .GetRequiredService<ClientDbContext>();
            // CardRefundSource.Find runs now, against the same child-scope context that the
            // completion screen keeps, so the card source is decided when the screen is built.
            return new RefundCompletionViewModel(
                building,
                ctx,
                sp.GetRequiredService<SessionState>(),
                sp.GetRequiredService<NavigationService>(),
                sp.GetRequiredService<ManagerOverrideService>(),
                sp.GetRequiredService<IRefundsApiClient>(),
                CardRefundSource.Find(ctx, building.OriginalTransaction),
                sp.GetRequiredService<IPrinterService>(),
                sp.GetRequiredService<StoreReceiptTextStore>(),
                sp.GetRequiredService<TillAuditLog>(),
                sp.GetRequiredService<IEntryPrompt>());
        });

        // The desk's configured receipt printer.
        services.AddSingleton(sp => new PrinterSettingsStore(
            Path.Combine(ResolveDataDirectory(), "printer.json"),
            sp.GetRequiredService<ILogger<PrinterSettingsStore>>()));

        // The network printer is the customer-receipt path; file printing remains a fallback.
        // The factory builds a transport for the effective printer settings.
        services.AddSingleton<IPrinterService>(sp => new ReceiptPrinter(
            sp.GetRequiredService<PrinterSettingsStore>(),
            new EscPosFilePrinterService(
                ResolveReceiptsDirectory(),
                sp.GetRequiredService<ILogger<EscPosFilePrinterService>>()),
            settings => new NetworkEscPosPrinterService(
                settings.Host,
                settings.Port,
                sp.GetRequiredService<ILogger<NetworkEscPosPrinterService>>()),
            sp.GetRequiredService<ILogger<ReceiptPrinter>>()));

        // Stores the receipt text in a JSON file beside client.db. It is a singleton, so the
        // refund, delivery and reprint paths all read one store.
        services.AddSingleton(sp => new StoreReceiptTextStore(
            Path.Combine(ResolveDataDirectory(), "store-receipt.json"),
            sp.GetRequiredService<ILogger<StoreReceiptTextStore>>()));
        services.AddSingleton<PrinterStatusMonitor>();
        // Forwards the hosted service to the singleton, so there is only one monitor, and code
        // resolving PrinterStatusMonitor sees its state.
        services.AddHostedService(sp => sp.GetRequiredService<PrinterStatusMonitor>());

        services.AddSingleton<ReceiptReprinter>();
        services.AddTransient<PrinterSettingsViewModel>();
        // Each call resolves a new PrinterSettingsViewModel from its own child scope, so every
        // settings dialog starts from fresh state.
        services.AddSingleton<Func<PrinterSettingsViewModel>>(sp => () =>
            sp.GetRequiredService<NavigationService>()
                .CreateChildScope()
                .ServiceProvider
                .GetRequiredService<PrinterSettingsViewModel>());

        // E-mailed receipts, scoped to each delivery dialog's child scope.
        services.AddScoped<ReceiptEmailSubmitter>();

        // Refund submission API.
        services.AddSingleton<IRefundsApiClient, RefundsApiClient>();

        // The delivery screen and its ReceiptEmailSubmitter are resolved from the same child
        // scope, so the e-mail path belongs to this dialog's scope and not to the point-of-sale
        // one.
        services.AddSingleton<Func<SaleViewModel, Transaction, ReceiptDeliveryViewModel>>(sp => (sale, transaction) =>
        {
            IServiceScope scope = sp.GetRequiredService<NavigationService>().CreateChildScope();
            var deliveryDialog = new ReceiptDeliveryViewModel(
                sale,
                transaction,
                scope.ServiceProvider.GetRequiredService<ClientDbContext>(),
                sp.GetRequiredService<SessionState>(),
                sp.GetRequiredService<NavigationService>(),
                sp.GetRequiredService<IPrinterService>(),
                scope.ServiceProvider.GetRequiredService<ReceiptEmailSubmitter>(),
                sp.GetRequiredService<StoreReceiptTextStore>(),
                sp.GetRequiredService<TillAuditLog>(),
                sp.GetRequiredService<GiftCardLoadBalances>());

            // Fire-and-forget automatic receipt printing.
            deliveryDialog.StartAutoPrintAsync();
            // The auto-print task started above is not awaited, so the dialog is returned and can
            // be shown while printing proceeds.
            return deliveryDialog;
        });

        // Shift lifecycle, close count, and X/Z preview/print.
        services.AddScoped<ShiftService>();
        services.AddTransient<OpenShiftViewModel>();
        // Open and close shift screens are transient, and ShiftService is scoped, so each screen's
        // service lives in the scope it was resolved from.
        services.AddTransient<CloseShiftViewModel>();

        services.AddSingleton<Func<ZReport, ZReportViewModel>>(sp => report =>
        {
            // PrintHeaders.From reads SessionState when the report screen is built, so the printed
            // header shows the terminal context as it is at that moment.
            var zReport = new ZReportViewModel(
                report,
                sp.GetRequiredService<NavigationService>(),
                sp.GetRequiredService<IPrinterService>(),
                PrintHeaders.From(sp.GetRequiredService<SessionState>()));

            // As with receipts, printing starts without being awaited, and the report screen is
            // returned at once.
            zReport.StartAutoPrintAsync();
            return zReport;
        });

        services.AddSingleton<Func<CashEventType, CashEventViewModel>>(sp => eventType =>
        {
            // Each cash event dialog takes ShiftService from a new child scope, while its other
            // dependencies are shared root singletons.
            var dialog = new CashEventViewModel(
                sp.GetRequiredService<NavigationService>()
                    .CreateChildScope()
                    .ServiceProvider
                    .GetRequiredService<ShiftService>(),
                sp.GetRequiredService<SessionState>(),
                sp.GetRequiredService<NavigationService>(),
                sp.GetRequiredService<ManagerOverrideService>(),
                sp.GetRequiredService<IPrinterService>(),
                sp.GetRequiredService<TillAuditLog>());
            // SetContext runs before the dialog is returned, so every caller receives a dialog
            // already set for the requested event type.
            dialog.SetContext(eventType);
            return dialog;
        });
    }

    /// <summary>
    /// Cumulative quantity already refunded per original sale line, so a later refund's caps
    /// reflect every earlier one.
    /// </summary>
    private static IReadOnlyDictionary<TransactionLineItemId, int> LoadAlreadyRefundedQuantities(
        ClientDbContext ctx,
        TransactionId transactionId) =>
        ctx.RefundLineItems
            .AsNoTracking()
            .Where(r => r.Refund.OriginalTransactionId == transactionId && r.OriginalLineItemId != null)
            .Select(r => new { LineId = r.OriginalLineItemId!.Value, r.Quantity })
            .ToList()
            .GroupBy(r => r.LineId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

    /// <summary>
    /// Called inside the sync client's configure callback, so it runs whenever the factory
    /// configures that named client, not once at startup. new Uri throws if the result is not an
    /// absolute address.
    /// </summary>
    private static string ResolveBackendBaseUrl() =>
        Sync.PosServerAddress.Resolve().ToString();

    /// <summary>
    /// Called by the secret store registration, the JSON stores and every database path, so the
    /// folder exists before SQLite or any store writes into it.
    /// </summary>
    private static string ResolveDataDirectory()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Belrorel", "POS");
        // CreateDirectory does nothing when the folder already exists, so calling this repeatedly
        // has no effect after the first call.
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Recomputed on every call, but always the same path, so the scoped context and every
    /// factory-built context share one database file.
    /// </summary>
    private static string ResolveClientDbPath() => Path.Combine(ResolveDataDirectory(), "client.db");

    /// <summary>
    /// Builds the receipts path under the same root as the data folder, but only builds it. The
    /// folder goes to EscPosFilePrinterService as its output location.
    /// </summary>
    private static string ResolveReceiptsDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Belrorel", "POS", "receipts");
}
