namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>The merchant/location/terminal a paired device now represents.</summary>
public sealed record TerminalContext(
    Belrorel.Pos.Domain.Identity.Merchant Merchant,
    Belrorel.Pos.Domain.Identity.Location Location,
    Belrorel.Pos.Domain.Identity.Terminal Terminal);

/// <summary>
/// Outcome of applying an activation: the new terminal context plus what
/// was discarded to make room for the new pairing.
/// </summary>
public sealed record ActivationApplyResult(
    TerminalContext Context,
    bool PreviousDataCleared,
    int DiscardedUnsyncedCount,
    string? BackupPath);
