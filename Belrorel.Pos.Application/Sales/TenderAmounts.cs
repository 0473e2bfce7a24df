/*
 * Works out how much each payment really contributed by deciding, for the whole transaction,
 * whether recorded amounts already exclude change.
 */
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Application.Sales;

public static class TenderAmounts
{
    // Each payment paired with the amount it actually brought in. Some records
    // keep tendered cash whole and split change out separately; others have
    // the change already taken off the amount. When no change was given, or
    // the gross sum matches the total while gross minus change does not, the
    // amounts are taken as already net.
    public static IReadOnlyList<(TransactionPayment Payment, Money Net)> NetPayments(Transaction transaction)
    {
        // Materialised once because the payments are summed twice and then projected.
        var payments = transaction.Payments.ToList();
        if (payments.Count == 0)
            return Array.Empty<(TransactionPayment, Money)>();

        // The choice applies to all payments together, never per payment.
        var amountsAreAlreadyNet = AmountsAreAlreadyNet(transaction, payments);
        return payments
            .Select(p => (p, Money: amountsAreAlreadyNet ? p.Amount : p.Amount - ChangeOf(p)))
            .ToList();
    }

    private static bool AmountsAreAlreadyNet(Transaction transaction, IReadOnlyList<TransactionPayment> payments)
    {
        var gross = payments.Sum(p => p.Amount.MinorUnits);
        var change = payments.Sum(p => ChangeOf(p).MinorUnits);
        if (change == 0)
            return true;

        var total = transaction.Total.MinorUnits;
        // Total 1 000, cash 2 000 with change 1 000: gross minus change matches, so the net is 1
        // 000. Cash recorded as 1 000 with change 1 000: the gross matches and the net does not,
        // so 1 000 is kept.
        return gross - change != total && gross == total;
    }

    /// <summary>
    /// Zero change becomes zero in the payment amount's currency, so the subtraction in NetPayments
    /// pairs matching currencies.
    /// </summary>
    private static Money ChangeOf(TransactionPayment payment) =>
        payment.ChangeGiven.MinorUnits != 0 ? payment.ChangeGiven : Money.Zero(payment.Amount.Currency);

}
