/*
 * Gives quick key pages a Ulid-backed id printed with the "qkp" prefix, so "qkp_" plus the
 * 26-character Ulid makes a 30-character wire string. New, Parse, TryParse and ToString mirror the
 * other prefixed ids here, with PrefixedIds handling the prefix in both directions.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>quick_key_pages</c> catalog table. Wire form:
/// <c>"qkp_"</c> followed by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct QuickKeyPageId(Ulid Value) : IPrefixedId<QuickKeyPageId>
{
    /// <summary>Wire-form prefix (<c>"qkp"</c>).</summary>
    public static string Prefix => "qkp";

    /// <summary>Generates a new ULID-backed <see cref="QuickKeyPageId"/>.</summary>
    public static QuickKeyPageId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static QuickKeyPageId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out QuickKeyPageId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = new QuickKeyPageId(u);
            return true;
        }
        // The out parameter needs a value on the failure path, so default is assigned before
        // returning false.
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"qkp_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
