/*
 * Decides, each time CheckNow is polled, whether the signed-in cashier has been idle long enough
 * to be locked, using a last-activity timestamp that NoteActivity refreshes. The caller supplies
 * both the veto (canLock) and the lock action, so this class only owns the timing decision.
 */
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Client.Windows.Auth;

/// <summary>
/// Auto-lock after an idle timeout. "Lock" is deliberately <b>distinct from sign-out</b>: it only
/// clears the cashier (<see cref="SessionState.Lock"/>); the terminal stays bound, so re-entering
/// the PIN resumes immediately.
///
/// Skipped while the caller reports that locking is not allowed (for example, the open terminal
/// still has undispatched sales).
/// </summary>
public sealed class InactivityLock
{
    private readonly SessionState _session;
    private readonly InactivityLockSettings _settings;
    private readonly Func<bool> _canLock;
    private readonly Action _lock;
    private readonly TimeProvider _time;
    private DateTimeOffset _lastActivity;

    public InactivityLock(SessionState session, InactivityLockSettings settings, Func<bool> canLock, Action lockNow, TimeProvider? time = null)
    {
        _session = session;
        _settings = settings;
        _canLock = canLock;
        _lock = lockNow;
        // An injected TimeProvider lets tests move time forward; without one the system clock is
        // used.
        _time = time ?? TimeProvider.System;
        _lastActivity = _time.GetUtcNow();
    }

    /// <summary>Resets the idle clock on activity.</summary>
    public void NoteActivity() => _lastActivity = _time.GetUtcNow();

    /// <summary>Lock if idle past the timeout, a cashier is signed in, and the terminal has nothing to dispatch.</summary>
    public bool CheckNow()
    {
        var timeout = _settings.Timeout;
        // Any one condition returns false. A zero or negative timeout turns locking off, and
        // nobody signed in means there is nothing to lock. canLock runs last, so it is consulted
        // only once the idle time is reached: with a 5 min timeout and activity 4 min ago, it
        // returns false without calling canLock.
        if (timeout <= TimeSpan.Zero || !_session.IsAuthenticated || _time.GetUtcNow() - _lastActivity < timeout || !_canLock())
        {
            return false;
        }

        _lock();
        // Restarts the idle clock so the idle period just counted is not carried into the next
        // check.
        _lastActivity = _time.GetUtcNow();
        return true;
    }
}
