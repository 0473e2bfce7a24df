/*
 * Wraps a Ulid as an unprefixed key, so its text is just the 26-character Ulid string and Parse
 * goes straight to Ulid.Parse with no PrefixedIds step. Ordering comes from CompareTo, which
 * defers to the Ulid's own comparison, and equality comes from the record struct; both look only
 * at Value, so they agree.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// Client-generated ULID-backed key that uniquely identifies a logical operation across
/// retry boundaries and arrival ordering. Servers dedupe sales and other write endpoints by
/// this header (and persist the matching <c>idempotency_key</c> TEXT column on affected
/// rows); the underlying type is a plain <see cref="Ulid"/> rather than a prefixed wire
/// form because the cross-ordering guarantee depends on the raw 128-bit value.
/// </summary>
public readonly record struct IdempotencyKey(Ulid Value)
    : System.IComparable<IdempotencyKey>
{
    /// <summary>Generates a new ULID-backed <see cref="IdempotencyKey"/>.</summary>
    public static IdempotencyKey New() => new(Ulid.NewUlid());

    /// <summary>Parses a Crockford-base32 ULID string (no prefix); throws on invalid input.</summary>
    public static IdempotencyKey Parse(string s) => new(Ulid.Parse(s));

    /// <summary>Non-throwing parse; returns <c>false</c> on null/empty/invalid input.</summary>
    public static bool TryParse(string s, out IdempotencyKey key)
    {
        // Null and empty strings are turned away here, before Ulid.TryParse sees them.
        if (!string.IsNullOrEmpty(s) && Ulid.TryParse(s, out var u))
        {
            key = new IdempotencyKey(u);
            return true;
        }
        key = default;
        return false;
    }

    /// <inheritdoc />
    public int CompareTo(IdempotencyKey other) => Value.CompareTo(other.Value);

    /// <summary>Renders the canonical 26-char Crockford base32 ULID string (no prefix).</summary>
    public override string ToString() => Value.ToString();
}
