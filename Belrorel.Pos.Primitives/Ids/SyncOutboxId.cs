/*
 * Types sync outbox entries by a Ulid printed under the "outb" prefix, and implements IPrefixedId
 * with itself as the type argument. New, Parse, TryParse and ToString follow the same pattern as
 * the other ids, with PrefixedIds doing the prefix work in both directions.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Prefixed Ulid identifier for the <c>sync_outbox</c> table. Wire form:
/// <c>"outb_"</c> followed by the Crockford base32 Ulid string.
/// </summary>
public readonly record struct SyncOutboxId(Ulid Value) : IPrefixedId<SyncOutboxId>
{
    /// <summary>Wire-form prefix (<c>"outb"</c>).</summary>
    public static string Prefix => "outb";

    /// <summary>Generates a new ULID-backed <see cref="SyncOutboxId"/>.</summary>
    public static SyncOutboxId New() => new(Ulid.NewUlid());

    /// <summary>Parses a wire-form prefixed id; throws <see cref="FormatException"/> on invalid input.</summary>
    public static SyncOutboxId Parse(string s) =>
        new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Non-throwing parse; returns <c>false</c> on invalid input.</summary>
    public static bool TryParse(string s, out SyncOutboxId id)
    {
        if (PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = new SyncOutboxId(u);
            return true;
        }
        // Failure leaves id at default, satisfying the out rule; read the return value first.
        id = default;
        return false;
    }

    /// <summary>Renders the wire form (<c>"outb_&lt;ulid&gt;"</c>).</summary>
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
