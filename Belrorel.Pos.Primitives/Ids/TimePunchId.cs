/*
 * Wraps a Ulid as a time-punch identifier tagged "punch"; PrefixedIds does the prefix-aware
 * parsing and formatting.
 */
using Ulid = System.Ulid;

namespace Belrorel.Pos.Primitives.Ids;

public readonly record struct TimePunchId(Ulid Value) : IPrefixedId<TimePunchId>
{
    public static string Prefix => "punch";

    public static TimePunchId New() => new(Ulid.NewUlid());

    /// <summary>
    /// Has no failure flag, so any rejection of the text comes from PrefixedIds.ParseValue;
    /// TryParse is the flag-returning form.
    /// </summary>
    public static TimePunchId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TimePunchId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var value))
        {
            id = new TimePunchId(value);
            return true;
        }

        id = default;
        return false;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
