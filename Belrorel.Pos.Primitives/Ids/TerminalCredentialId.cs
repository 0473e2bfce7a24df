/*
 * Identifier with prefix "tcr" that implements the generic interface, so two ids compare by their
 * Ulid. Its "tcr_" text form round-trips through Parse.
 */
using System.Diagnostics.CodeAnalysis;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Primitives.Ids;

[method: SetsRequiredMembers]
public readonly record struct TerminalCredentialId(Ulid Value) : IPrefixedId<TerminalCredentialId>
{
    public required Ulid Value { get; init; } = Value;

    public static string Prefix => "tcr";

    public static TerminalCredentialId New() => new(Ulid.NewUlid());

    /// <summary>
    /// Throws a FormatException naming the expected prefix for null, empty, wrongly prefixed or
    /// malformed input.
    /// </summary>
    public static TerminalCredentialId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string s, out TerminalCredentialId id)
    {
        if (!PrefixedIds.TryParseValue(s, Prefix, out var ulid))
        {
            id = default;
            return false;
        }

        id = new TerminalCredentialId(ulid);
        return true;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
