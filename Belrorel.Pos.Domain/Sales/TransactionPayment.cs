/*
 * Records one tender taken against a sale, with tip, change, processor reference and card details
 * copied at payment time. A gift card or check number is set only for those tenders. Each payment
 * carries its own idempotency key, separate from the sale's.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sales;

public class TransactionPayment
{
    public required TransactionPaymentId Id { get; init; }
    public required TransactionId TransactionId { get; init; }
    public required TenderType TenderType { get; init; }

    /// <summary>Store-currency, positive, signed by tender_type.</summary>
    public required Money Amount { get; init; }

    public Money TipAmount { get; init; }
    public Money ChangeGiven { get; init; }
    /// <summary>
    /// Plain text rather than an enum, so the type itself doesn't restrict it to the three listed
    /// values.
    /// </summary>
    public required string Status { get; init; } // 'completed' | 'pending' | 'failed'

    public string? ProcessorReference { get; init; }
    /// <summary>
    /// Only the card brand and last four digits are kept, as copies taken at payment time.
    /// </summary>
    public string? CardBrandSnapshot { get; init; }
    public string? CardLast4Snapshot { get; init; }
    public CardEntryMethod CardEntryMethod { get; init; }
    public GiftCardId? GiftCardId { get; init; }
    public string? CheckNumber { get; init; }
    public required IdempotencyKey IdempotencyKey { get; init; }
    public required DateTimeOffset RecordedAt { get; init; }

    // Navigation
    public Transaction Transaction { get; init; } = null!;
}
