/*
 * Types catalog tax rates by a Ulid carried under the "trate" prefix; "trate_" is 6 characters, so
 * a printed id is 32. New generates ids without contacting storage, and parsing and printing both
 * rely on PrefixedIds with this Prefix.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>tax_rates</c> catalog table. Wire form: <c>"trate_"</c>
/// followed by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct TaxRateId(Ulid Value) : IPrefixedId<TaxRateId>
{
    /// <summary>Wire-form prefix (<c>"trate"</c>).</summary>
    public static string Prefix => "trate";

    /// <summary>Generates a new ULID-backed <see cref="TaxRateId"/>.</summary>
    public static TaxRateId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static TaxRateId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out TaxRateId id)
    {
        // The helper is given "trate" as the expected prefix for this check.
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = new TaxRateId(u);
            return true;
        }
        // Default fills the out parameter; false is the signal.
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"trate_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
