/*
 * Identifier with prefix "line". New, Parse and ToString all go through PrefixedIds, so the
 * separator and the checks are defined in one place.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct TransactionLineItemId(Ulid Value) : IPrefixedId
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "line";

    public static TransactionLineItemId New() => new(Ulid.NewUlid());

    /// <summary>
    /// Parsing "line_" followed by an existing id's Ulid gives back an id equal to it, since
    /// equality compares only Value.
    /// </summary>
    public static TransactionLineItemId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TransactionLineItemId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new TransactionLineItemId(ulid);
        return true;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
