/*
 * Identifier with prefix "stk" that also compares by its Ulid through the generic interface.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct StockMovementId(Ulid Value) : IPrefixedId<StockMovementId>
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "stk";

    public static StockMovementId New() => new(Ulid.NewUlid());

    public static StockMovementId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out StockMovementId id)
    {
        // On a wrong prefix, a missing separator or an invalid Ulid, id is set to default and the
        // method returns false instead of throwing as Parse does.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new StockMovementId(ulid);
        return true;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
