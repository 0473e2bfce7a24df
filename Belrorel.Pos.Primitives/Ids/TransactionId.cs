/*
 * Identifier with prefix "txn". Record struct equality means two ids are equal exactly when their
 * Ulids are.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct TransactionId(Ulid Value) : IPrefixedId
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "txn";

    public static TransactionId New() => new(Ulid.NewUlid());

    public static TransactionId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TransactionId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new TransactionId(ulid);
        return true;
    }

    /// <summary>
    /// Replaces the record's generated member listing, so the string form is the "txn_" text that
    /// Parse accepts.
    /// </summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
