/*
 * Identifier with prefix "ldsc". Because parsing checks the whole prefix, a "cdsc_" string
 * carrying the same Ulid is rejected here.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct TransactionLineDiscountId(Ulid Value) : IPrefixedId
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "ldsc";

    public static TransactionLineDiscountId New() => new(Ulid.NewUlid());

    public static TransactionLineDiscountId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>
    /// Reports bad text by returning false rather than throwing: any failed check in TryParseValue
    /// leaves id at default.
    /// </summary>
    public static bool TryParse(string s, out TransactionLineDiscountId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new TransactionLineDiscountId(ulid);
        return true;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
