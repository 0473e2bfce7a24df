/*
 * Records one signed movement on a gift card's balance, optionally tied to the sale transaction or
 * the refund behind it. Every property is init-only, so rows are written once. The card's balance
 * is the sum of Amount across its rows, and BalanceAfter stores that running sum.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.GiftCards;

public class GiftCardLedger
{
    public required GiftCardLedgerId Id { get; init; }
    public required GiftCardId GiftCardId { get; init; }

    /// <summary>
    /// EntryType and the sign of Amount are kept in separate fields. For example, issuing 50.00 and
    /// then redeeming 12.50 stores Amounts of +50.00 and -12.50, with BalanceAfter values of 50.00
    /// and then 37.50.
    /// </summary>
    public required GiftCardLedgerEntryType EntryType { get; init; }

    /// <summary>
    /// Signed amount. Positive for issuance, refund-to-card, adjustment;
    /// negative for redemption.
    /// </summary>
    public required Money Amount { get; init; }

    /// <summary>
    /// Card balance after this entry. Denormalized for read performance
    /// and so the offline client can present an immutable audit trail
    /// without re-computing on demand.
    ///
    /// CRDT MERGE INVARIANT (POS SPEC §8.1): NOT a mergeable field.
    /// All cross-device balance reconciliation goes through GiftCardLedger
    /// SUM(amount).
    /// </summary>
    public required Money BalanceAfter { get; init; }

    public TransactionId? RelatedTransactionId { get; init; }
    public RefundId? RelatedRefundId { get; init; }
    public required DateTimeOffset RecordedAt { get; init; }

    public GiftCard GiftCard { get; init; } = null!;
    public Transaction? RelatedTransaction { get; init; }
    public Refund? RelatedRefund { get; init; }
}
