/*
 * Mirrors catalog sync progress, printer state, subscription status and training mode from their
 * services into bindable properties for the register screen. Service events may arrive on
 * background threads, so every handler routes its update through OnUiThread. The constructor
 * subscribes to each source first and then reads its current value once, so the screen starts
 * correct and a change that lands after subscribing is still caught. The catalog sync command is
 * disabled while a download is in progress and is re-evaluated after every progress update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Sync;

namespace Belrorel.Pos.Client.Windows.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly CatalogSyncService _catalogSync;
    private readonly TerminalSession _terminal;

    [ObservableProperty]
    private ObservableObject? _currentViewModel;

    [ObservableProperty]
    private bool _isCatalogSyncing;

    [ObservableProperty]
    private string? _subscriptionBanner;

    [ObservableProperty]
    private bool _hasSubscriptionBanner;

    [ObservableProperty]
    private string _printerStatusDetail;

    [ObservableProperty]
    private bool _isTrainingMode;

    /// <summary>Shown in the banner strip while <see cref="IsTrainingMode"/> is on.</summary>
    public const string TrainingBannerText =
        "TRAINING MODE — sales, refunds and cash here are not real. Cash only.";

    [ObservableProperty]
    private string _status = "Ready.";

    [ObservableProperty]
    private string _catalogStatus = string.Empty;

    [ObservableProperty]
    private string _printerStatusText = string.Empty;

    [ObservableProperty]
    private string _printerStatusColor = "#BDBDBD";

    public MainViewModel(
        SyncStatus syncStatus,
        CatalogSyncService catalogSync,
        TerminalSession terminal,
        PrinterStatusMonitor? printerStatus = null,
        SessionState? session = null)
    {
        if (session is not null)
        {
            // Session and printer are optional; when either is absent its properties keep their
            // defaults.
            session.Changed += (_, _) =>
                OnUiThread(() => { IsTrainingMode = session.IsTrainingMode; });
            // Read after subscribing, so a change raised in between is still picked up by the
            // handler.
            IsTrainingMode = session.IsTrainingMode;
        }

        if (printerStatus is not null)
        {
            printerStatus.Changed += (_, status) => OnUiThread(() => ShowPrinterStatus(status));
            // Reads the monitor's current state directly on the constructing thread, without
            // dispatching.
            ShowPrinterStatus(printerStatus.Current);
        }

        SyncStatus = syncStatus;
        _catalogSync = catalogSync;
        _terminal = terminal;

        _catalogSync.ProgressChanged += OnCatalogProgress;
        _terminal.SubscriptionChanged += (_, _) => OnUiThread(UpdateSubscriptionBanner);

        // Reflect whatever the monitor and subscription had already resolved by
        // the time this VM was constructed (both run their first check in the background).
        UpdateFromProgress(_catalogSync.LastProgress);
        // Seeds the banner from the subscription's state at construction; later updates come from
        // SubscriptionChanged.
        UpdateSubscriptionBanner();
    }

    public SyncStatus SyncStatus { get; }

    internal void ShowPrinterStatus(PrinterStatus status)
    {
        PrinterStatusText = status.Label;
        PrinterStatusDetail = status.Message;
        // Any state not listed, including future ones, falls through to red; for example, PaperLow
        // gives amber and an offline printer gives red.
        PrinterStatusColor = status.State switch
        {
            PrinterState.Online => "#43A047",     // green
            PrinterState.PaperLow => "#F9A825",   // amber
            PrinterState.NotSetUp => "#BDBDBD",   // gray — not a "problem" state, just unconfigured
            PrinterState.Unknown => "#BDBDBD",    // gray — couldn't determine, not necessarily a problem
            _ => "#E53935",                       // red
        };
    }

    /// <summary>
    /// The button is enabled only while CanSyncCatalog is true. Because IsCatalogSyncing is set
    /// only in UpdateFromProgress, that method must call NotifyCanExecuteChanged for the button to
    /// follow it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSyncCatalog))]
    private async Task SyncCatalogAsync()
    {
        try
        {
            // The run cannot be cancelled from here. An exception replaces CatalogStatus with its
            // message, though a later progress event may overwrite that text.
            await _catalogSync.RunOnceAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            CatalogStatus = $"Catalog sync failed: {exception.Message}";
        }
    }

    private bool CanSyncCatalog() => !IsCatalogSyncing;

    private void OnCatalogProgress(object? sender, CatalogSyncProgress progress)
        => OnUiThread(() => UpdateFromProgress(progress));

    private static void OnUiThread(Action action)
    {
        // Application.Current is null outside a running WPF app, for example in unit tests; the
        // action then runs inline on the caller's thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // BeginInvoke queues the action and returns at once, so the caller does not wait for
            // the update.
            dispatcher.BeginInvoke(action);
        }
    }

    private void UpdateSubscriptionBanner()
    {
        SubscriptionBanner = BannerText(_terminal.Subscription);
        // Derived from the text rather than the status, so any status BannerText maps to null
        // hides the strip.
        HasSubscriptionBanner = SubscriptionBanner is not null;
    }

    // Pure mapping, split out so it's unit-testable without booting the WPF UI.
    internal static string? BannerText(SubscriptionState subscription) => subscription.Status switch
    {
        SubscriptionStatusKind.Grace => subscription.GraceEndsAt is { } endsAt
            ? $"Belrorel subscription lapsed — new sales will be blocked after {endsAt.ToLocalTime():MMM d, h:mm tt}. Renew at belrorel.example."
            : "Belrorel subscription lapsed — new sales will be blocked when the grace period ends. Renew at belrorel.example.",
        SubscriptionStatusKind.Inactive =>
            "Belrorel subscription inactive — new sales are blocked. Refunds, shift close and sync still work. Renew at belrorel.example.",
        _ => null,
    };

    private void UpdateFromProgress(CatalogSyncProgress progress)
    {
        // Only these two phases count as busy; Failed or any other phase re-enables manual sync.
        IsCatalogSyncing = progress.Phase is CatalogSyncPhase.Snapshotting or CatalogSyncPhase.FetchingDelta;
        // For example, FetchingDelta with AppliedCount 42 shows "Applying catalog updates (42)…".
        // Failed uses the service's message and falls back to generic text when that message is
        // null.
        CatalogStatus = progress.Phase switch
        {
            CatalogSyncPhase.Snapshotting => "Downloading catalog snapshot…",
            CatalogSyncPhase.FetchingDelta => $"Applying catalog updates ({progress.AppliedCount})…",
            CatalogSyncPhase.Failed => progress.Message ?? "Catalog sync failed.",
            _ => string.Empty,
        };
        SyncCatalogCommand.NotifyCanExecuteChanged();
    }
}
