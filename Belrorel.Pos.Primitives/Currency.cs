/*
 * Defines the currency tag that Money carries, so amounts in different currencies can be told
 * apart and refused when mixed.
 */
namespace Belrorel.Pos.Primitives;

/// <summary>A currency, identified by its three-letter ISO 4217 code.</summary>
public readonly record struct Currency
{
    /// <summary>United States dollar.</summary>
    public static readonly Currency Usd = new("USD");

    /// <summary>The ISO 4217 code, always upper-case.</summary>
    public string IsoCode { get; }

    /// <summary>
    /// Only FromIso and the Usd field call this, so IsoCode is always upper-case; a default
    /// Currency has a null IsoCode.
    /// </summary>
    private Currency(string isoCode)
    {
        IsoCode = isoCode;
    }

    /// <summary>Creates a currency from its ISO 4217 code, e.g. <c>"USD"</c>.</summary>
    public static Currency FromIso(string isoCode)
    {
        ArgumentException.ThrowIfNullOrEmpty(isoCode);

        if (isoCode.Length != 3)
        {
            throw new ArgumentException(
                $"Currency ISO code must be 3 chars, got '{isoCode}'.",
                nameof(isoCode));
        }

        // Upper-casing makes FromIso("usd") equal Currency.Usd under record equality, which
        // Money's currency check relies on.
        return new Currency(isoCode.ToUpperInvariant());
    }

    /// <inheritdoc />
    public override string ToString() => IsoCode;
}
