/*
 * Stores till settings as rows keyed by a string and provides static helpers to read a value,
 * upsert a value, and read or write timestamps. Reads query the database untracked. Writes only
 * stage changes in the context, and the caller's SaveChangesAsync persists them. The timestamp
 * pair stores instants as UTC round-trip text, so GetTimeAsync parses exactly the format
 * SetTimeAsync writes, e.g. an instant at +02:00 is stored as the same moment with offset +00:00.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Belrorel.Pos.Client.Windows.Persistence;

/// <summary>
/// A small local key/value setting — the quick-key layout and the catalogue sync clock — as its own
/// SQLite table rather than a file beside the database.
/// </summary>
public sealed class TillSetting
{
    /// <summary>The quick-key layout.</summary>
    public const string QuickKeyLayout = "quickkeys.layout";

    /// <summary>When the catalogue was last synced.</summary>
    public const string CatalogSyncedAt = "catalog.syncedAt";

    public required string Key { get; init; }
    public required string Value { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Reads a setting; <c>null</c> when it has none.</summary>
    public static async Task<string?> GetAsync(ClientDbContext db, string key, CancellationToken cancellationToken = default)
    {
        // This is an untracked query against the database. A value staged by SetAsync but not yet
        // saved is invisible here, and GetAsync returns the stored value instead, or null.
        return (await db.TillSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, cancellationToken))?.Value;
    }

    /// <summary>
    /// Writes a setting, inserting it if it is not there. The caller saves the changes, so the
    /// write shares its enclosing transaction.
    /// </summary>
    public static async Task SetAsync(ClientDbContext db, string key, string value, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        // Pending inserts are in the context's Local cache, invisible to a database query.
        var existing = db.TillSettings.Local.FirstOrDefault(s => s.Key == key)
                       ?? await db.TillSettings.FirstOrDefaultAsync(s => s.Key == key, cancellationToken);
        // When neither the local cache nor the database has the key, a new row is staged. Because
        // Key is the primary key, this keeps at most one row per key.
        if (existing is null)
        {
            db.TillSettings.Add(new TillSetting { Key = key, Value = value, UpdatedAt = now });
        }
        else
        {
            // Changing the entity is enough, because the row is tracked whether it came from Local
            // or from the tracked query above. EF detects the change at save time.
            existing.Value = value;
            existing.UpdatedAt = now;
        }
    }

    /// <summary>
    /// A timestamp setting, or <c>null</c> when it has none or it does not parse.
    /// </summary>
    public static async Task<DateTimeOffset?> GetTimeAsync(ClientDbContext db, string key, CancellationToken cancellationToken = default)
    {
        // Parsing runs only on a non-null value. Text that is not a valid timestamp yields null
        // instead of throwing, so callers handle it like a setting that was never written.
        var value = await GetAsync(db, key, cancellationToken);
        // Round-trip ("o") a fixed format: parsing never falls back to the thread's culture.
        return value is not null && DateTimeOffset.TryParse(
                   value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>Writes a timestamp setting as UTC, fixed format, culture-independent.</summary>
    public static Task SetTimeAsync(ClientDbContext db, string key, DateTimeOffset at, CancellationToken cancellationToken = default) =>
        SetAsync(db, key, at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), cancellationToken);

    /// <summary>The inactivity-lock threshold, in minutes.</summary>
    public const string InactivityLockMinutes = "lock.inactivityMinutes";
}

/// <summary>
/// Declares Key as the primary key with a 64-character maximum length. The key constants defined on
/// TillSetting are all well under that limit.
/// </summary>
public sealed class TillSettingConfiguration : IEntityTypeConfiguration<TillSetting>
{
    public void Configure(EntityTypeBuilder<TillSetting> builder)
    {
        builder.HasKey(s => s.Key);
        builder.Property(s => s.Key).HasMaxLength(64);
    }
}
