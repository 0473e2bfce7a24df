/*
 * Two closed result hierarchies, each an abstract record whose cases are nested sealed records, so
 * callers pattern-match on the case type and read only that case's fields; record equality
 * compares payload-free cases by type alone.
 */
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>
/// Result of IActivationService.ApplyAsync. The shell router routes the user
/// based on this:
/// - Success: terminal is fully activated → log in.
/// - OwnerPinRequired: EULA signed (PRIVATE_SERVER) but cashier record missing
///   → redirect to /onboarding/owner-pin.
/// - WeakPin: backend rejected the captured Owner PIN on strength grounds
///   (too short / sequential / repeated digits) → show inline, retry.
/// - SubscriptionRequired: no active subscription covers this terminal.
/// - NotAuthorized: code is bogus or revoked → show inline, retry.
/// - Unavailable: backend / Hub unreachable → show inline, retry later.
/// </summary>
public abstract record ActivationResult
{
    /// <summary>
    /// The only activation case whose payload isn't text: it carries the terminal context and the
    /// local apply result (ActivationApplyResult) together.
    /// </summary>
    public sealed record Success(
        TerminalContext Context,
        ActivationApplyResult Applied
    ) : ActivationResult;
    public sealed record OwnerPinRequired : ActivationResult;
    public sealed record WeakPin(string Message) : ActivationResult;
    /// <summary>
    /// PlanId is nullable, so consumers must handle a missing plan, while Detail is always present.
    /// </summary>
    public sealed record SubscriptionRequired(string Detail, string? PlanId)
        : ActivationResult;
    public sealed record NotAuthorized(string Message) : ActivationResult;
    /// <summary>
    /// Operator's server session expired mid-flow — Hub push or server call
    /// returned 401/Unauthorized. Operator needs to re-sign-in (Settings) before
    /// retrying Activate.
    /// </summary>
    public sealed record SignInExpired : ActivationResult;
    /// <summary>
    /// Unavailable and Failure carry identical shapes, so only the case type, not the message,
    /// separates them.
    /// </summary>
    public sealed record Unavailable(string Message) : ActivationResult;
    public sealed record Failure(string Message) : ActivationResult;
}

/// <summary>Result from a Deactivate click.</summary>
public abstract record DeactivationResult
{
    public sealed record Success : DeactivationResult;
    /// <summary>
    /// Only the failure case carries a message.
    /// </summary>
    public sealed record Failure(string Message) : DeactivationResult;
}
