namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>Progress event reported during catalog sync.</summary>
public sealed record CatalogSyncProgress
(
    /// <summary>The current <see cref="CatalogSyncPhase"/>.</summary>
    CatalogSyncPhase Phase,

    /// <summary>Number of items applied so far.</summary>
    int AppliedCount,

    /// <summary>Human-readable status message.</summary>
    string Message
);
