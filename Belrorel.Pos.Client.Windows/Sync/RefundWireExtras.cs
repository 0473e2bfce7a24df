using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>
/// The refund context the cashier entered that the wire carries but the domain
/// <c>Refund</c> deliberately does not keep.
/// </summary>
/// <param name="ReasonCode">
/// Canonical return reason code. Ties the finance refund accounting back to the
/// operational return reason.
/// </param>
/// <param name="IsTrainingMode">
/// Inherited from the original sale.
/// </param>
/// <param name="GiftCardLegs">
/// Gift card tenders the upload must carry, keyed by the local refund payment id, mapped to
/// the card target. Null or absent when the refund has no gift card legs.
/// </param>
public sealed record RefundWireExtras(
    string? ReasonCode,
    bool IsTrainingMode,
    IReadOnlyDictionary<RefundPaymentId, GiftCardRefundTarget>? GiftCardLegs = null);

/// <summary>
/// The gift card a refund leg goes to when the wire carries it.
/// </summary>
/// <param name="GiftCardId">The card's wire (canonical ULID) id, when already resolved.</param>
/// <param name="GiftCardCode">The card's printed code, when the client only knows the code.</param>
public sealed record GiftCardRefundTarget(string? GiftCardId, string? GiftCardCode);
