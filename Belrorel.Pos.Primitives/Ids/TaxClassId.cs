/*
 * Wraps a Ulid as the tax class id, read and written with the "tcls" prefix, giving 5 + 26 = 31
 * characters per wire id. Keeping it a separate record struct from TaxRateId stops a class id from
 * being passed where a rate id is expected, though both have the same shape.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>tax_classes</c> catalog table. Wire form: <c>"tcls_"</c>
/// followed by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct TaxClassId(Ulid Value) : IPrefixedId<TaxClassId>
{
    /// <summary>Wire-form prefix (<c>"tcls"</c>).</summary>
    public static string Prefix => "tcls";

    /// <summary>Generates a new ULID-backed <see cref="TaxClassId"/>.</summary>
    public static TaxClassId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static TaxClassId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out TaxClassId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            // u is the Ulid the helper extracted; it is wrapped as is.
            id = new TaxClassId(u);
            return true;
        }
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"tcls_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
