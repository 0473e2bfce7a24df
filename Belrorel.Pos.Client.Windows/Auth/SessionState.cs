/*
 * Holds the signed-in cashier and the terminal binding in separate properties so each can be
 * cleared on its own, and raises Changed after every mutation so views can refresh.
 * SetTerminalContext binds the workstation, while SignIn, Lock and SignOut touch only the cashier
 * and the lock notice. ClearTerminalContext resets everything, including the cashier and training
 * mode.
 */
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Shifts;

namespace Belrorel.Pos.Client.Windows.Auth;

/// <summary>
/// Process-wide session context.
///
/// <list type="bullet">
/// <item><description>Terminal context (<see cref="CurrentTerminal"/>, the org chain, and the open
/// <see cref="CurrentShift"/>) is per terminal and lives until it is cleared.</description></item>
/// <item><description>Cashier context (<see cref="CurrentEmployee"/>) comes and goes with
/// <see cref="Lock"/> / <see cref="SignIn"/> / <see cref="SignOut"/>.</description></item>
/// </list>
/// </summary>
public sealed class SessionState
{
    public Employee? CurrentEmployee { get; private set; }

    public Terminal? CurrentTerminal { get; private set; }
    public Location? CurrentLocation { get; private set; }
    public Merchant? CurrentMerchant { get; private set; }
    public Shift? CurrentShift { get; private set; }

    // Training mode: terminal-scoped UI state; this flag only changes what the terminal does locally.
    public bool IsTrainingMode { get; private set; }

    /// <summary>A cashier is signed in. Independent of <see cref="SessionState.CurrentTerminal"/>:
    /// PIN identifies the cashier, the bound terminal identifies the workstation. "Lock" is <b>not</b>
    /// a sign-out — it only clears the cashier; the terminal stays bound and the next PIN entry resumes
    /// against it.</summary>
    public bool IsAuthenticated => CurrentEmployee != null;

    /// <summary>One-shot notice shown on the next screen, typically why a cashier got locked out
    /// (auto-lock). Cleared on the next SignIn or SignOut.</summary>
    public string? LockNotice { get; private set; }

    /// <summary>
    /// Raised synchronously on the calling thread after each state change, with no payload;
    /// subscribers re-read the properties they need.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// True only when a shift is set and its ClosedAt is null; a closed shift still held here
    /// counts as not open.
    /// </summary>
    public bool HasOpenShift => CurrentShift is { ClosedAt: null };

    public void SetCurrentShift(Shift shift)
    {
        // Replaces any previous shift, whether it was open or closed.
        CurrentShift = shift;
        OnChanged();
    }

    public void SetTerminalContext(Merchant merchant, Location location, Terminal terminal)
    {
        CurrentMerchant = merchant;
        CurrentLocation = location;
        CurrentTerminal = terminal;
        OnChanged();
    }

    public void ClearTerminalContext()
    {
        // Clearing the terminal also drops the cashier and the shift, so neither outlives the
        // binding.
        CurrentEmployee = null;
        CurrentShift = null;
        CurrentMerchant = null;
        CurrentLocation = null;
        CurrentTerminal = null;
        IsTrainingMode = false;
        OnChanged();
    }

    public void SignIn(Employee employee)
    {
        CurrentEmployee = employee;
        LockNotice = null;
        OnChanged();
    }

    /// <summary>Clear the cashier without ending the terminal's binding. The terminal stays bound
    /// (<see cref="CurrentTerminal"/>, merchant/location chain, open <see cref="CurrentShift"/>)
    /// so the next PIN is immediate.</summary>
    public void Lock(string? notice)
    {
        CurrentEmployee = null;
        // Unlike SignOut, Lock stores a notice for the next screen; passing null clears any
        // earlier notice.
        LockNotice = notice;
        OnChanged();
    }

    /// <summary>End the cashier session. Terminal binding and shift stay.</summary>
    public void SignOut()
    {
        CurrentEmployee = null;
        LockNotice = null;
        OnChanged();
    }

    public void SetTrainingMode(bool on)
    {
        // Setting the same value again returns early so Changed is not raised for a no-op.
        if (IsTrainingMode == on)
        {
            return;
        }

        IsTrainingMode = on;
        OnChanged();
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
