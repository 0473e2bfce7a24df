/*
 * Records one tender paid back for a refund, with its own status, processor reference and
 * idempotency key. When the refund came from a receipt, OriginalPaymentId points at the sale
 * payment it answers.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Refunds;

public class RefundPayment
{
    public required RefundPaymentId Id { get; init; }
    public required RefundId RefundId { get; init; }

    /// <summary>Null for returns without a receipt — what lets refund_payments_total reconcile refunds without knowing which tender was returned (doc 3B §10).</summary>
    public TransactionPaymentId? OriginalPaymentId { get; init; }

    /// <summary>
    /// When the return pulled tenders off a receipt, preferred to match transaction_payments.tender_type — the sync push
    /// reconciles a refund tender against the original transaction's tender by this value, not by
    /// original_payment_id alone (doc 3A.5 idempotency).
    /// </summary>
    public required TenderType TenderType { get; init; }

    /// <summary>refund_payments_total is the per-drawer-safe source for cash movement (doc 3B §10).</summary>
    public required Money Amount { get; init; }

    /// <summary>
    /// Plain text rather than an enum, so the type itself doesn't restrict it to the three listed
    /// values.
    /// </summary>
    public required string Status { get; init; } // 'completed' | 'pending' | 'failed'
    public string? ProcessorReference { get; init; }
    /// <summary>
    /// Separate from the parent Refund's key, so each payout is keyed on its own.
    /// </summary>
    public required IdempotencyKey IdempotencyKey { get; init; }
    public required DateTimeOffset RecordedAt { get; init; }

    // Navigation
    public Refund Refund { get; init; } = null!;
    public TransactionPayment? OriginalPayment { get; init; }
}
