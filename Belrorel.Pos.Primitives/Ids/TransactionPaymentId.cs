/*
 * Identifier with prefix "pay" that wraps one Ulid. It implements only the non-generic
 * IPrefixedId, so ordering two payments means comparing their Value.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct TransactionPaymentId(Ulid Value) : IPrefixedId
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "pay";

    public static TransactionPaymentId New() => new(Ulid.NewUlid());

    /// <summary>
    /// Throws for "PAY_&lt;ulid&gt;" or a bare Ulid, because the prefix match is exact and must be
    /// followed by the underscore.
    /// </summary>
    public static TransactionPaymentId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TransactionPaymentId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new TransactionPaymentId(ulid);
        return true;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
