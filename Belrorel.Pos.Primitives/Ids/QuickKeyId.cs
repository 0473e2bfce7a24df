/*
 * Wraps a Ulid as a quick-key identifier whose text form uses the "qkey" prefix; New, Parse,
 * TryParse and ToString all pass that one prefix to PrefixedIds.
 */
using Ulid = System.Ulid;

namespace Belrorel.Pos.Primitives.Ids;

public readonly record struct QuickKeyId(Ulid Value) : IPrefixedId<QuickKeyId>
{
    public static string Prefix => "qkey";

    public static QuickKeyId New() => new(Ulid.NewUlid());

    public static QuickKeyId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out QuickKeyId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var value))
        {
            id = new QuickKeyId(value);
            return true;
        }

        // On failure the out value is the default identifier, so callers must check the returned
        // flag before using it.
        id = default;
        return false;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
