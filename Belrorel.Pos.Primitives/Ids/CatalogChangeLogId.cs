/*
 * Wraps a Ulid as the id of a catalog change log entry, printed with the "clog" prefix so a wire
 * id is 5 + 26 = 31 characters. Like the other ids it is a record struct, so equality and hashing
 * come from Value alone.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>catalog_change_logs</c> table. Wire form:
/// <c>"clog_"</c> followed by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct CatalogChangeLogId(Ulid Value) : IPrefixedId<CatalogChangeLogId>
{
    /// <summary>Wire-form prefix (<c>"clog"</c>).</summary>
    public static string Prefix => "clog";

    /// <summary>Generates a new ULID-backed <see cref="CatalogChangeLogId"/>.</summary>
    public static CatalogChangeLogId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static CatalogChangeLogId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out CatalogChangeLogId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            // Only reached when the helper accepted the text, so u is a parsed Ulid ready to wrap.
            id = new CatalogChangeLogId(u);
            return true;
        }
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"clog_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
