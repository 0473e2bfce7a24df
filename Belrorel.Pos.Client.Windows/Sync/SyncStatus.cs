/*
 * The sync engine's state as the shell and the sale screen read it: the till-bar indicator, how
 * many outbox rows still wait and how many were refused for good, and a short text for the bar.
 * SyncEngine is the only writer; it may write from a background thread, which WPF bindings to
 * plain properties tolerate.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>The till-bar sync indicator (a singleton with no dependencies).</summary>
public sealed partial class SyncStatus : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text))]
    private SyncIndicatorState _state = SyncIndicatorState.Pending;

    /// <summary>Outbox rows not yet delivered (pending, retrying or in flight).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text))]
    private int _pendingCount;

    /// <summary>Outbox rows the server refused for good.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text))]
    private int _deadLetterCount;

    /// <summary>When the last round reached the server; null until one has.</summary>
    [ObservableProperty]
    private DateTimeOffset? _lastSyncedAt;

    public string Text => State switch
    {
        SyncIndicatorState.OnlineSynced => "Synced",
        SyncIndicatorState.Syncing => "Syncing…",
        SyncIndicatorState.Offline => $"Offline — {PendingCount} waiting",
        SyncIndicatorState.DeadLetter => $"{DeadLetterCount} not accepted by the server",
        _ => $"{PendingCount} waiting to sync",
    };
}
