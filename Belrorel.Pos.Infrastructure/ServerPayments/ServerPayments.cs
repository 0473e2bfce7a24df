/*
 * Holds two server-only payment records: one CardPaymentIntentUse row for each card PaymentIntent
 * id recorded against a transaction, and one MerchantStripeAccount row per merchant with the
 * connected account id and cached capability flags. Neither type checks anything itself. The
 * one-transaction guarantee rests on the database uniqueness of PaymentIntentId.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Infrastructure.ServerPayments;

/// <summary>
/// Proof that a Stripe PaymentIntent id has been captured by exactly one
/// transaction. Merchant-scoped for ownership, but uniqueness on
/// PaymentIntentId alone is what actually prevents one captured card
/// payment from being recorded against two transactions.
/// </summary>
public class CardPaymentIntentUse
{
    public required string PaymentIntentId { get; init; }
    public required TransactionId TransactionId { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required DateTimeOffset RecordedAt { get; init; }
}

/// <summary>
/// The merchant's Stripe Connect account — server-only, never synced down
/// to tills. The capability flags are cached copies of the last known
/// Stripe state; Stripe remains the source of truth.
/// </summary>
public class MerchantStripeAccount
{
    public required MerchantId MerchantId { get; init; }
    public required string AccountId { get; init; }
    public bool ChargesEnabled { get; set; }
    public bool DetailsSubmitted { get; set; }
    public bool PayoutsEnabled { get; set; }
    public required DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// UpdatedAt has no required modifier, unlike CreatedAt, so it holds default(DateTimeOffset)
    /// until a caller sets it.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
}
