/*
 * Stores a card payment still waiting for a result, together with enough of its start request to
 * send it again. It also decides from the start time whether a resend is still allowed. Example: a
 * start 19h59m before now can be resent, while a start exactly 20h ago cannot. A default or future
 * start time also blocks the resend. PendingCardStart copies the five request fields in From and
 * rebuilds them in ToRequest, so a resend repeats the same merchant, terminal, amount, currency
 * and tipping flag.
 */
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Contracts.Payments;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// One in-flight card (or split) sale: the idempotency key to resolve against
/// the processor, the amount committed to it, and the request that produced it.
/// </summary>
public sealed record PendingCardPayment(
    string? PaymentIntentId,
    long AmountMinor,
    long? TipMinor,
    DateTimeOffset StartedAt,
    string StartIdempotencyKey,
    long? CashPortionMinor = null,
    PendingCardStart? Start = null,
    PricedSale? Sale = null)
{
    /// <summary>How long after start the card charge is still worth re-sending.</summary>
    public static readonly TimeSpan ResendWindow = TimeSpan.FromHours(20);

    /// <summary>
    /// Whether the start time is unknown, lies in the future, or is at least
    /// <see cref="ResendWindow"/> in the past, so the charge is not re-sent.
    /// </summary>
    public static bool IsTooOldToResend(DateTimeOffset startedAt, DateTimeOffset now) =>
        startedAt == default || startedAt > now || (now - startedAt) >= ResendWindow;
}

/// <summary>
/// The exact payment start request behind a pending card payment, kept so the
/// request can be rebuilt and sent to the processor again.
/// </summary>
public sealed record PendingCardStart(
    string MerchantId,
    string TerminalId,
    long AmountMinor,
    string Currency,
    bool EnableTipping)
{
    public static PendingCardStart From(PaymentStartRequest r) =>
        new(r.MerchantId, r.TerminalId, r.AmountMinor, r.Currency, r.EnableTipping);

    /// <summary>
    /// Each call builds a new request, and any request property not held here keeps its default
    /// value.
    /// </summary>
    public PaymentStartRequest ToRequest() => new()
    {
        MerchantId = MerchantId,
        TerminalId = TerminalId,
        AmountMinor = AmountMinor,
        Currency = Currency,
        EnableTipping = EnableTipping,
    };
}
