/*
 * Wraps a Ulid as the refund payment id, printed and read with the "rpay" prefix. Because it is a
 * distinct record struct, a RefundPaymentId and a RefundId holding the same Ulid still cannot be
 * assigned to each other, even though each compares by Value.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>refund_payments</c> table. Wire form:
/// <c>"rpay_"</c> followed by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct RefundPaymentId(Ulid Value) : IPrefixedId
{
    /// <summary>Wire-form prefix (<c>"rpay"</c>).</summary>
    public static string Prefix => "rpay";

    /// <summary>Generates a new ULID-backed <see cref="RefundPaymentId"/>.</summary>
    public static RefundPaymentId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static RefundPaymentId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out RefundPaymentId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = new RefundPaymentId(u);
            return true;
        }
        // Default keeps the out rule satisfied; the return value carries the result.
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"rpay_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
