/*
 * Identifier with prefix "lmod", value-equal through its single Ulid and written as "lmod_"
 * followed by that Ulid.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct TransactionLineModifierId(Ulid Value) : IPrefixedId
{
    /// <summary>
    /// Required, but set from the constructor parameter. Because it is init, a with-expression can
    /// swap the Ulid while keeping the type.
    /// </summary>
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "lmod";

    public static TransactionLineModifierId New() => new(Ulid.NewUlid());

    public static TransactionLineModifierId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TransactionLineModifierId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new TransactionLineModifierId(ulid);
        return true;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
