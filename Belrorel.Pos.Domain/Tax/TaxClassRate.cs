/*
 * Joins one TaxClass to one TaxRate, so a class can hold several rates and a rate can serve
 * several classes. Position defaults to 0 when it is not set.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Tax;

public class TaxClassRate
{
    public required TaxClassId TaxClassId { get; init; }
    public required TaxRateId TaxRateId { get; init; }

    public int Position { get; init; }

    // Navigation
    public TaxClass TaxClass { get; init; } = null!;
    public TaxRate TaxRate { get; init; } = null!;
}
