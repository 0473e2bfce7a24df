/*
 * Shared text form for every id. Format joins prefix, underscore and Ulid. TryParseValue splits at
 * the first underscore, checks the prefix, then parses the rest. ParseValue throws a
 * FormatException where TryParseValue would return false.
 */
using System;

namespace Belrorel.Pos.Primitives.Ids;

public static class PrefixedIds
{
    public const char Separator = '_';

    public static string Format(string prefix, Ulid value) => $"{prefix}{Separator}{value}";

    public static Ulid ParseValue(string formatted, string expectedPrefix)
    {
        if (TryParseValue(formatted, expectedPrefix, out var ulid)) return ulid;
        throw new FormatException($"Expected '{expectedPrefix}{Separator}<ulid>', got '{formatted ?? "<null>"}'.");
    }

    public static bool TryParseValue(string? formatted, string expectedPrefix, out Ulid value)
    {
        value = default;
        if (string.IsNullOrEmpty(formatted)) return false;

        var sep = formatted.IndexOf(Separator);
        // A result of -1 means there is no underscore and 0 means the prefix is empty; both fail.
        if (sep <= 0) return false;

        // The match is exact and case-sensitive. For example, "txn_<ulid>" gives sep 3 and matches
        // "txn", while "TXN_<ulid>" does not.
        if (!formatted.AsSpan(0, sep).SequenceEqual(expectedPrefix)) return false;

        return Ulid.TryParse(formatted.AsSpan(sep + 1), out value);
    }
}
