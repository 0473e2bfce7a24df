/*
 * Computes a sale's taxes one distinct rate at a time, pooling the bases of every line whose class
 * carries that rate. Each rate's amount is rounded once on the pooled base and then handed to
 * TaxAllocator with the per-line bases, which splits it into per-line shares. Those shares are
 * stored per line and feed the bases of later compound rates, so simple rates must be finished
 * before compound ones.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

// Splits a sale's subtotal into the global tax rates. Pure and I/O-free.
public static class TaxCalculation
{
    // A simple rate applies to the line amount alone. A compound rate applies
    // to the line amount plus the taxes of the rates placed before it in the
    // line's class.
    public static TaxBreakdown Compute(IReadOnlyList<(Money Amount, IReadOnlyList<TaxRule> Rules)> lines, Currency currency)
    {
        // Kept index-aligned with lines; a line gains one share per rate its class holds.
        var lineTaxes = lines.Select(_ => new List<LineTaxShare>()).ToList();
        var totals = new List<(TaxRule, Money)>();

        // Each distinct rate is computed once: simple rates first, then compound.
        var distinctRates = lines.SelectMany(l => l.Rules)
            .GroupBy(r => r.RateId)
            .Select(g => g.First())
            .ToList();
        // Deduplication keeps the first TaxRule seen for each RateId. Compound rates stay in
        // first-seen order among themselves.
        var ratesInOrder = distinctRates.Where(r => !r.IsCompound).Concat(distinctRates.Where(r => r.IsCompound));

        foreach (var rate in ratesInOrder)
        {
            var bases = new long[lines.Count];
            var anyLineHasRate = false;
            for (var i = 0; i < lines.Count; i++)
            {
                var classRules = lines[i].Rules;
                // The rate's position in this line's own class decides which earlier taxes count.
                var position = IndexOf(classRules, rate.RateId);
                if (position < 0)
                    continue;
                anyLineHasRate = true;
                var basis = lines[i].Amount.MinorUnits;
                // Only shares already computed can be added, so an earlier rate is included only
                // if it was processed in an earlier pass.
                if (rate.IsCompound)
                    basis += lineTaxes[i]
                        .Where(s =>
                        {
                            var index = IndexOf(classRules, s.Rule.RateId);
                            return index >= 0 && index < position;
                        })
                        .Sum(s => s.Amount.MinorUnits);
                // Lines without the rate keep a base of zero. A negative basis is clamped to zero.
                bases[i] = Math.Max(0, basis);
            }
            if (!anyLineHasRate)
                continue;

            // Bases 1 000 and 2 350 sum to 3 350; at 1 000 basis points that gives 335. A half
            // like 100.5 becomes 101.
            var amount = (long)decimal.Round((decimal)bases.Sum() * rate.BasisPoints / 10_000m, MidpointRounding.AwayFromZero);
            var lineShares = TaxAllocator.Allocate(new Money(amount, currency),
                bases.Select(b => new Money(b, currency)).ToList());
            // lineShares has an entry for every line, but only lines carrying the rate record a share.
            for (var i = 0; i < lines.Count; i++)
                if (IndexOf(lines[i].Rules, rate.RateId) >= 0)
                    lineTaxes[i].Add(new LineTaxShare(rate, lineShares[i]));
            // The total is the rounded pooled amount, not a sum of per-line shares.
            totals.Add((rate, new Money(amount, currency)));
        }

        return new TaxBreakdown(
            lineTaxes.Select(l => (IReadOnlyList<LineTaxShare>)l).ToList(),
            totals,
            new Money(totals.Sum(t => t.Item2.MinorUnits), currency));
    }

    private static int IndexOf(IReadOnlyList<TaxRule> rules, TaxRateId id)
    {
        for (var i = 0; i < rules.Count; i++)
            if (rules[i].RateId == id)
                return i;
        return -1;
    }
}
