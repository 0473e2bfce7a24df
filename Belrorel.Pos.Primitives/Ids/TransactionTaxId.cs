/*
 * Identifier with prefix "ctax", kept apart from "ltax" line-tax ids because each type parses only
 * its own prefix.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct TransactionTaxId(Ulid Value) : IPrefixedId
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "ctax";

    public static TransactionTaxId New() => new(Ulid.NewUlid());

    public static TransactionTaxId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TransactionTaxId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new TransactionTaxId(ulid);
        return true;
    }

    /// <summary>
    /// Writes "ctax_" followed by the Ulid's text, the exact form TryParse accepts, so a round trip
    /// keeps the same Value.
    /// </summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
