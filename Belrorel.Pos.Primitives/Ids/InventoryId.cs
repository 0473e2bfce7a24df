/*
 * Wraps a Ulid as the "inv" identifier. New makes one, ToString writes "inv_" followed by the
 * Ulid, and Parse or TryParse read that form back, rejecting any other prefix.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// The attribute lets new(ulid) satisfy the required Value without an object initializer.
/// </summary>
[method: SetsRequiredMembers]
public readonly record struct InventoryId(Ulid Value) : IPrefixedId<InventoryId>
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "inv";

    public static InventoryId New() => new(Ulid.NewUlid());

    public static InventoryId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out InventoryId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new InventoryId(ulid);
        return true;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
