/*
 * Applies one sales-tax rate to any taxable amount and reports it as a single non-inclusive tax
 * rule, whatever tax class is asked for. The rate is fixed at construction, where negatives are
 * rejected, and both the calculation and the rule come from it.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using System.Collections.ObjectModel;
using Ulid = System.Ulid;

namespace Belrorel.Pos.Application.Sales;

/// <summary>
/// Single flat rate applied to the whole sale, behind <see cref="ITaxRates"/>.
///
/// Opting out of tax is NOT a flag here: it's a 0% rate.
/// </summary>
public sealed class FlatRateTaxCalculator : ITaxRates
{
    /// <summary>7% by default.</summary>
    public const decimal DefaultRate = 0.07m;

    public FlatRateTaxCalculator() : this(DefaultRate) {}

    public FlatRateTaxCalculator(decimal rate)
    {
        if (rate < 0)
            throw new ArgumentOutOfRangeException(nameof(rate), "Tax rate cannot be negative.");
        _rate = rate;
        // The rule holds the rate in ten-thousandths, so 0.07 becomes 700.
        _rule = new TaxRule(RateId, "Sales tax", (int)decimal.Round(rate * 10000m), IsCompound: false);
    }

    public static readonly TaxRateId RateId = new(Ulid.Parse("00000000000000000000F1A707"));

    private readonly decimal _rate;
    private readonly TaxRule _rule;

    public Money CalculateTax(Money taxableAmount)
    {
        // Works in minor units and rounds half away from zero: 1,250 minor units at 7% is 87.5,
        // giving 88, and -1,250 gives -88.
        var raw = taxableAmount.MinorUnits * _rate;
        var rounded = (long)decimal.Round(raw, 0, MidpointRounding.AwayFromZero);
        return new Money(rounded, taxableAmount.Currency);
    }

    public IReadOnlyList<TaxRule> RulesFor(TaxClassId? taxClassId) => new ReadOnlyCollection<TaxRule>(new[] { _rule });
}
