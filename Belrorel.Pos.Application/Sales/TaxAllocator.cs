/*
 * Works only in whole minor units: the absolute amount is split by exact decimal proportion, each
 * share is floored, shares are topped up from the remainders, and the result is built in the
 * total's currency.
 */
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Application.Sales;

// Splits a tax amount across buckets by deterministic minor-unit rounding, so the shares always
// sum exactly to the amount being split.
public static class TaxAllocator
{
    // Splits `total` across buckets proportional to `weights` using the largest-remainder method:
    // each share is floored first, then any remainder minor units are handed out one at a time to
    // the largest fractional parts (ties broken by input order). The sign of `total` is carried
    // through every share unchanged.
    public static IReadOnlyList<Money> Allocate(Money total, IReadOnlyList<Money> weights)
    {
        var currency = total.Currency;

        if (weights.Count == 0)
        {
            // An empty weight list gives an empty result, whatever the total.
            return [];
        }

        var weightSum = weights.Sum(w => w.MinorUnits);
        if (weightSum <= 0 || total.MinorUnits == 0)
        {
            // A zero or negative weight sum, or a zero total, gives one zero share per weight.
            return [.. weights.Select(_ => Money.Zero(currency))];
        }

        var sign = Math.Sign(total.MinorUnits);
        var amount = Math.Abs(total.MinorUnits);

        var shares = new long[weights.Count];
        var remainders = new decimal[weights.Count];
        long allocated = 0;

        for (int i = 0; i < weights.Count; i++)
        {
            // Example: amount 10 with weights 1, 1, 1 gives exact 3.33 for each, so the shares are
            // 3, 3, 3 with remainders of 0.33.
            var exact = (decimal)amount * weights[i].MinorUnits / weightSum;
            var floored = decimal.Floor(exact);
            shares[i] = (long)floored;
            remainders[i] = exact - floored;
            allocated += shares[i];
        }

        var leftover = amount - allocated;
        var byDescendingRemainder = Enumerable.Range(0, weights.Count)
            .OrderByDescending(i => remainders[i])
            .ThenBy(i => i);

        // In that example leftover is 1, so index 0 wins the tie and the shares become 4, 3, 3.
        foreach (var index in byDescendingRemainder.Take((int)leftover))
        {
            shares[index]++;
        }

        return [.. shares.Select(s => new Money(sign * s, currency))];
    }
}

// One line's share of one tax rule's amount.
public sealed record LineTaxShare(TaxRule Rule, Money Amount);
