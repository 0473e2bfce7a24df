/*
 * Prepares for EF Core migrations at startup: InitializeAsync runs ResetLegacyDatabaseAsync before
 * MigrateAsync, so any legacy file is gone before migrating starts. The reset reads the SQLite
 * file path from the context's connection string, inspects sqlite_master over one opened
 * connection, and counts outbox rows not yet synced. It then clears connection pools, copies the
 * file when unsynced rows exist, and deletes it. Missing, in-memory, empty or already migrated
 * databases are left untouched.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Belrorel.Pos.Client.Windows.Persistence;

/// <summary>
/// Prepares the till's local SQLite file so <c>MigrateAsync</c> can run.
/// </summary>
/// <remarks>
/// A file created without migrations has the user tables but no
/// <c>__EFMigrationsHistory</c> table, so applying the initial migration to it would fail
/// because its tables already exist.
///
/// If the file exists, has user tables and has no migration history, it is deleted so the
/// normal migration path can rebuild it. When it still holds unsynced outbox entries, a
/// timestamped copy is kept beside it first.
/// </remarks>
public static class ClientDatabaseInitializer
{
    private const string MigrationsHistoryTable = "__EFMigrationsHistory";

    public static async Task InitializeAsync(
        ClientDbContext db, ILogger logger, CancellationToken cancellationToken = default)
    {
        await ResetLegacyDatabaseAsync(db, logger, cancellationToken);
        await db.Database.MigrateAsync(cancellationToken);
    }

    /// <summary>
    /// Removes a local file that predates the migration host. Returns the action taken.
    /// Does nothing unless the file exists AND has user tables AND has no migration history —
    /// i.e. it is the exact legacy shape, never an empty or migrated file.
    /// </summary>
    internal static async Task<LegacyDatabaseAction> ResetLegacyDatabaseAsync(
        ClientDbContext db, ILogger logger, CancellationToken cancellationToken = default)
    {
        // The path is the connection string's Data Source; with no connection string it is null
        // and the reset is skipped.
        var path = db.Database.GetConnectionString() is { } cs
            ? new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(cs).DataSource
            : null;
        // An in-memory or nonexistent database has no file to back up or delete.
        if (string.IsNullOrEmpty(path)
            || path.Equals(":memory:", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(path))
        {
            return LegacyDatabaseAction.None;
        }

        // One connection, both checks: (a) does the file have any user tables at all — an empty
        // file is the first-ever install and migrates cleanly as-is; (b) is the host's history
        // table present — the moment it is, there is nothing legacy left to do.
        long unsyncedOutbox = 0;
        // Opening explicitly keeps one connection for both queries, and the finally block always
        // closes it, even on the early return.
        await db.Database.OpenConnectionAsync(cancellationToken);
        try
        {
            var connection = db.Database.GetDbConnection();
            var tables = new List<string>();
            await using (var cmd = connection.CreateCommand())
            {
                // Names beginning with sqlite_ are SQLite's internal tables, excluded so a file
                // with only those counts as having no user tables.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    tables.Add(reader.GetString(0));
                }
            }

            if (tables.Count == 0 || tables.Contains(MigrationsHistoryTable))
            {
                return LegacyDatabaseAction.None; // fresh file, or already migrated
            }

            // Every outbox entry whose status is not 2 counts as unsynced.
            if (tables.Contains("OutboxEntries"))
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM OutboxEntries WHERE Status <> 2";
                // The count comes back as a boxed value, and Convert.ToInt64 handles whatever
                // numeric type the provider returns.
                unsyncedOutbox = Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken),
                    System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        finally
        {
            await db.Database.CloseConnectionAsync();
        }

        // Release pooled connections to the file before it is copied and deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        var action = LegacyDatabaseAction.Deleted;
        if (unsyncedOutbox > 0)
        {
            // The backup name appends ".bak-" and a UTC timestamp to the second; with overwrite
            // false, a name clash throws before anything is deleted.
            var backup = $"{path}.bak-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Copy(path, backup, overwrite: false);
            logger.LogWarning(
                "Local database {Path} predates migrations and has {Count} unsynced outbox entries; backed up to {Backup} before recreating",
                path, unsyncedOutbox, backup);
            action = LegacyDatabaseAction.BackedUpAndDeleted;
        }
        else
        {
            logger.LogInformation(
                "Local database {Path} predates migrations and has no unsynced outbox entries; recreating",
                path);
        }

        // Deleting the file lets MigrateAsync in InitializeAsync build it from scratch, and the
        // returned action tells callers whether a backup was kept.
        await db.Database.EnsureDeletedAsync(cancellationToken);
        return action;
    }
}
