/*
 * Identifier with prefix "cdsc", written as "cdsc_" followed by the Ulid. It implements only the
 * non-generic IPrefixedId, so it gets no IComparable ordering.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct TransactionDiscountId(Ulid Value) : IPrefixedId
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "cdsc";

    /// <summary>
    /// Each call wraps a fresh Ulid, whose leading time part makes ids sort roughly in creation
    /// order.
    /// </summary>
    public static TransactionDiscountId New() => new(Ulid.NewUlid());

    public static TransactionDiscountId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TransactionDiscountId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new TransactionDiscountId(ulid);
        return true;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
