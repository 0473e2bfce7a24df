/*
 * Serves each tax class's ordered rate list from a dictionary fixed at construction, keeping list
 * order, which compound rates rely on.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

// Rates per tax class; a missing or unknown class falls back to the default class.
public sealed class TaxRateTable : ITaxRates
{
    private readonly IReadOnlyDictionary<TaxClassId, IReadOnlyList<TaxRule>> _byClass;
    private readonly TaxClassId? _defaultClass;

    public TaxRateTable(IReadOnlyDictionary<TaxClassId, IReadOnlyList<TaxRule>> byClass, TaxClassId? defaultClass)
    {
        _byClass = byClass;
        _defaultClass = defaultClass;
    }

    public IReadOnlyList<TaxRule> RulesFor(TaxClassId? taxClassId)
    {
        // A known class wins even when its list is empty; the default applies only when the id is
        // null or absent.
        if (taxClassId is { } id && _byClass.TryGetValue(id, out var rules))
            return rules;
        if (_defaultClass is { } fallback && _byClass.TryGetValue(fallback, out var defaults))
            return defaults;
        // With no match and no usable default, an empty list is returned rather than throwing.
        return Array.Empty<TaxRule>();
    }
}
