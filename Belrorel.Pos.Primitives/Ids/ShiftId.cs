/*
 * Types shift ids as a Ulid printed after a "shift" prefix: "shift_" is 6 characters, so with the
 * 26-character Ulid a wire id is 32 characters long. New creates ids locally without any lookup,
 * and the other members route through PrefixedIds.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>shifts</c> table. Wire form: <c>"shift_"</c> followed
/// by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct ShiftId(Ulid Value) : IPrefixedId
{
    /// <summary>Wire-form prefix (<c>"shift"</c>).</summary>
    public static string Prefix => "shift";

    /// <summary>Generates a new ULID-backed <see cref="ShiftId"/>.</summary>
    public static ShiftId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static ShiftId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out ShiftId id)
    {
        // The helper is given this type's own Prefix, so the check is made against "shift".
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = new ShiftId(u);
            return true;
        }
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"shift_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
