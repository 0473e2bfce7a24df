/*
 * Wakes the queue-sending loop. Any number of Poke calls between waits leaves at most one permit,
 * so the next WaitAsync returns true once and later waits block again until a new poke or the
 * timeout.
 */
namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>
/// Single-permit wake signal for the outbox drain. The semaphore caps at 1 so
/// repeated <see cref="Poke"/> calls collapse instead of stacking — the drain only needs
/// to know "something happened since last check," not how many times.
/// </summary>
public sealed class OutboxSignal
{
    readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>Best-effort wake. Silently dropped if a permit is already available.</summary>
    public void Poke()
    {
        // Release throws SemaphoreFullException when a permit is already held, and catching it
        // turns the extra poke into a no-op.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { /* already signaled — no-op */ }
    }

    /// <summary>Blocks until poked or the timeout elapses. Returns <c>true</c> if poked.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        _signal.WaitAsync(timeout, cancellationToken);
}
