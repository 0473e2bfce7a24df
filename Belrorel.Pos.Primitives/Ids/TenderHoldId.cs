/*
 * Wraps a Ulid as a tender-hold identifier tagged "hold"; creation, parsing and formatting all go
 * through PrefixedIds with that prefix.
 */
using Ulid = System.Ulid;

namespace Belrorel.Pos.Primitives.Ids;

public readonly record struct TenderHoldId(Ulid Value) : IPrefixedId<TenderHoldId>
{
    public static string Prefix => "hold";

    /// <summary>
    /// Each call draws a fresh Ulid, so holds created one after another get distinct identifiers.
    /// </summary>
    public static TenderHoldId New() => new(Ulid.NewUlid());

    public static TenderHoldId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TenderHoldId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var value))
        {
            id = new TenderHoldId(value);
            return true;
        }

        id = default;
        return false;
    }

    /// <summary>
    /// Uses the same Prefix as Parse and TryParse, so the text form matches what they are given.
    /// </summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
