/*
 * Records one signed change to a customer's store credit, optionally tied to the sale or refund
 * behind it, with an optional note. Entries are init-only. The balance is the sum of Amount, and
 * BalanceAfter keeps that sum as of each row.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Customers;

/// <summary>
/// Signed-delta ledger of a customer's store credit balance. Same shape
/// as GiftCardLedger: balance-after computed locally, both signed.
///
/// CRDT MERGE INVARIANT (POS SPEC §8.1): NOT a mergeable field.
/// </summary>
public class StoreCreditLedger
{
    public required StoreCreditLedgerId Id { get; init; }
    public required CustomerId CustomerId { get; init; }

    public required StoreCreditLedgerEntryType EntryType { get; init; }

    /// <summary>
    /// Signed amount. Issuance/Refund/positive Adjustment: positive.
    /// Redemption/Expiration/negative Adjustment: negative.
    /// </summary>
    public required Money Amount { get; init; }

    /// <summary>
    /// Running total after this row. For example, issuing 20.00, redeeming 5.00 and then expiring
    /// the remaining 15.00 gives 20.00, 15.00 and 0.00.
    /// </summary>
    public required Money BalanceAfter { get; init; }

    public TransactionId? RelatedTransactionId { get; init; }
    public RefundId? RelatedRefundId { get; init; }

    /// <summary>
    /// Required for Refund-reason issuances and Adjustment entries to
    /// preserve the audit trail past a single transaction.
    /// </summary>
    public string? Note { get; init; }

    public required DateTimeOffset RecordedAt { get; init; }

    public Customer Customer { get; init; } = null!;
    public Transaction? RelatedTransaction { get; init; }
    public Refund? RelatedRefund { get; init; }
}
