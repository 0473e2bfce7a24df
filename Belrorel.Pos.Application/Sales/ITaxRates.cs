using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

/// <summary>
/// Read-only access to the active tax rules.
/// </summary>
public interface ITaxRates
{
	/// <summary>Rules for a product's tax class; empty when exempt or unconfigured.</summary>
	IReadOnlyList<TaxRule> RulesFor(TaxClassId? taxClassId);
}
