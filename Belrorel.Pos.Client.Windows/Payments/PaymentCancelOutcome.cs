/*
 * Outcomes of cancelling a payment attempt; only AlreadySucceeded means the sale went through
 * despite the cancel.
 */
namespace Belrorel.Pos.Client.Windows.Payments;

/// <summary>
/// Result of cancelling an open payment attempt, which can lose the final-event race.
/// AlreadySucceeded means the sale DID happen; the other two mean it will not.
/// </summary>
public enum PaymentCancelOutcome
{
    Cancelled,
    AlreadySucceeded,
    NotFound
}
