/*
 * Gives cash events a Ulid-backed id printed with the "cash" prefix, so "cash_" plus the
 * 26-character Ulid makes a 31-character wire string. Parse fits places where bad input should
 * stop with an exception; TryParse reports failure through its bool instead.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>cash_events</c> table. Wire form: <c>"cash_"</c>
/// followed by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct CashEventId(Ulid Value) : IPrefixedId
{
    /// <summary>Wire-form prefix (<c>"cash"</c>).</summary>
    public static string Prefix => "cash";

    /// <summary>Generates a new ULID-backed <see cref="CashEventId"/>.</summary>
    public static CashEventId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static CashEventId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out CashEventId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = new CashEventId(u);
            return true;
        }
        // The out parameter must be set before returning false, hence the default.
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"cash_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
