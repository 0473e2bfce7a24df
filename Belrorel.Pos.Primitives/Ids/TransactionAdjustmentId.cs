/*
 * Gives transaction adjustments their own id type around a Ulid, so the compiler rejects one where
 * another id type is expected, while record-struct equality still compares only the wrapped Value.
 * New mints a value; Parse, TryParse and ToString all go through PrefixedIds with the "adj"
 * prefix, so reading and printing share one wire format.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>transaction_adjustments</c> table. Wire form:
/// <c>"adj_"</c> followed by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct TransactionAdjustmentId(Ulid Value) : IPrefixedId
{
    /// <summary>Wire-form prefix (<c>"adj"</c>).</summary>
    public static string Prefix => "adj";

    /// <summary>Generates a new ULID-backed <see cref="TransactionAdjustmentId"/>.</summary>
    public static TransactionAdjustmentId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static TransactionAdjustmentId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out TransactionAdjustmentId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = new TransactionAdjustmentId(u);
            return true;
        }
        // The out parameter must be set on every path; callers should act on the false result, not
        // on this placeholder.
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"adj_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
