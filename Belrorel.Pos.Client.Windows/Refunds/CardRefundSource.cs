/*
 * Picks the card payment on a sale that a refund should go back to. Find keeps the original sale's
 * card payments with a processor reference starting with the "pi_" prefix. It sums the card
 * refunds already stored against each payment and subtracts them to get what is left. Describe
 * builds the label shown for the chosen payment.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Refunds;

/// <summary>
/// A card payment on the original transaction with refunds still owed,
/// together with how much of it is still left to return. Refunds against the
/// same payment accumulate, so a partial refund leaves a remainder to refund
/// again and only an exhausted payment is no longer offered. The processor
/// reference is the payment intent the refund is recorded against.
/// </summary>
public sealed record CardRefundSource(
    TransactionPaymentId PaymentId,
    string Label,
    Money Remaining)
{
    /// <summary>
    /// Returns null when there is no original sale, no qualifying card payment, or nothing is left
    /// on any of them. Otherwise it picks the payment with the largest remainder. For example,
    /// payments of 3000 and 2000 minor units with 2500 already refunded from the first leave 500
    /// and 2000, so the second is offered.
    /// </summary>
    public static CardRefundSource? Find(ClientDbContext db, Transaction? original)
    {
        if (original == null)
        {
            return null;
        }

        var paid = original.Payments
            .Where(p => p.TenderType == TenderType.Card
                && p.ProcessorReference != null
                && p.ProcessorReference.StartsWith("pi_", StringComparison.Ordinal))
            .ToList();
        if (paid.Count == 0)
        {
            return null;
        }

        // Grouping and summing run in memory after ToList, keyed by original payment id. Refund
        // rows with no original payment id are left out, so they never reduce any payment's
        // remainder.
        var refunded = db.RefundPayments.AsNoTracking()
            .Where(r => r.TenderType == TenderType.Card
                && r.Refund.OriginalTransactionId == original.Id
                && r.OriginalPaymentId != null)
            .Select(r => new { r.OriginalPaymentId, r.Amount })
            .ToList()
            .GroupBy(r => r.OriginalPaymentId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Amount.MinorUnits));

        return paid
            .Select(p => new CardRefundSource(
                p.Id,
                Describe(p),
                new Money(p.Amount.MinorUnits - refunded.GetValueOrDefault(p.Id),
                    p.Amount.Currency)))
            .Where(s => s.Remaining.MinorUnits > 0)
            .OrderByDescending(s => s.Remaining.MinorUnits)
            .FirstOrDefault();
    }

    private static string Describe(TransactionPayment p)
    {
        // A missing brand falls back to "Card", and the last four digits are appended only when
        // present.
        var brand = string.IsNullOrEmpty(p.CardBrandSnapshot)
            ? "Card"
            : System.Globalization.CultureInfo.InvariantCulture.TextInfo
                .ToTitleCase(p.CardBrandSnapshot);
        var last4 = p.CardLast4Snapshot;
        return string.IsNullOrEmpty(last4) ? brand : $"{brand} •••• {last4}";
    }
}
