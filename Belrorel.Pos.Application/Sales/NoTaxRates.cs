/*
 * An ITaxRates that returns an empty rate list for every class, including none.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

public sealed class NoTaxRates : ITaxRates
{
    public static readonly NoTaxRates Instance = new();

    public IReadOnlyList<TaxRule> RulesFor(TaxClassId? taxClassId) => Array.Empty<TaxRule>();
}
