/*
 * Identifies refund line items with a Ulid carried under the "rline" prefix. Per the wire form
 * above, "rline_" adds 6 characters to the 26-character Ulid, so a printed id is 32 characters.
 * Parsing and printing both defer to PrefixedIds with the same Prefix, keeping the two in step.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>refund_line_items</c> table. Wire form:
/// <c>"rline_"</c> followed by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct RefundLineItemId(Ulid Value) : IPrefixedId
{
    /// <summary>Wire-form prefix (<c>"rline"</c>).</summary>
    public static string Prefix => "rline";

    /// <summary>Generates a new ULID-backed <see cref="RefundLineItemId"/>.</summary>
    public static RefundLineItemId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static RefundLineItemId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out RefundLineItemId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            // Reached only after the helper has accepted the string and produced u.
            id = new RefundLineItemId(u);
            return true;
        }
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"rline_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
