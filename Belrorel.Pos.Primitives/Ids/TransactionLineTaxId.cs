/*
 * Identifier with prefix "ltax". TryParse and Parse share PrefixedIds' checks and differ only in
 * how failure is reported.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct TransactionLineTaxId(Ulid Value) : IPrefixedId
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "ltax";

    /// <summary>
    /// Wraps a newly generated Ulid. Ids made later tend to sort after earlier ones because a Ulid
    /// begins with its creation time.
    /// </summary>
    public static TransactionLineTaxId New() => new(Ulid.NewUlid());

    public static TransactionLineTaxId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TransactionLineTaxId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new TransactionLineTaxId(ulid);
        return true;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
