/*
 * Queues one sale or refund for delivery to the external accounting system and tracks its retry
 * state. A row starts as Pending. AttemptCount, NextAttemptAt, LastAttemptedAt and LastError hold
 * the retry bookkeeping, and the three Books IDs hold the remote document IDs once they exist.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Books;

public class BooksOutboxEntry
{
    public required BooksOutboxEntryId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    /// <summary>
    /// Required even on refund rows, so a refund entry carries both this transaction and its
    /// RefundId.
    /// </summary>
    public required TransactionId TransactionId { get; init; }

    /// <summary>
    /// Set when this outbox row is for a refund (CreditMemo) rather than an Invoice.
    /// </summary>
    public RefundId? RefundId { get; init; }

    public SyncStatus Status { get; set; } = SyncStatus.Pending;

    public int AttemptCount { get; set; }
    /// <summary>
    /// Not defaulted, so an unset value is default(DateTimeOffset), which sorts before any real
    /// time.
    /// </summary>
    public DateTimeOffset NextAttemptAt { get; set; }
    public DateTimeOffset? LastAttemptedAt { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// Owner merchant's books-online ID set by the worker on first
    /// successful sync. Indexed lookup key for the nightly reconcile
    /// "Layer A" MMR check (find any MoneyMovementRecords whose
    /// transaction_external_id matches BooksInvoiceId.ToString()).
    /// </summary>
    public Guid? BooksInvoiceId { get; set; }
    public Guid? BooksPaymentId { get; set; }
    public Guid? BooksCreditMemoId { get; set; }

    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Transaction Transaction { get; init; } = null!;
    public Refund? Refund { get; init; }
    public Merchant Merchant { get; init; } = null!;
}
