/*
 * Types refund ids as a Ulid wrapper whose wire text carries the "ref" prefix. New creates values,
 * while Parse, TryParse and ToString hand the prefix to PrefixedIds, which holds the shared
 * parsing and formatting rules for the id types here.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>refunds</c> table. Wire form: <c>"ref_"</c> followed
/// by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct RefundId(Ulid Value) : IPrefixedId
{
    /// <summary>Wire-form prefix (<c>"ref"</c>).</summary>
    public static string Prefix => "ref";

    /// <summary>Generates a new ULID-backed <see cref="RefundId"/>.</summary>
    public static RefundId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static RefundId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out RefundId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = new RefundId(u);
            return true;
        }
        // Assigning default satisfies the out rule; only the false return tells the caller the
        // input was rejected.
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"ref_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
