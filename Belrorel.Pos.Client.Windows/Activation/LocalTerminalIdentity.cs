/*
 * Records and refreshes the till's activation identity (business, store, till and staff) in the
 * local SQLite database through the EF Core context. LoadAsync reads the saved rows back,
 * untracked, as a TerminalContext. ApplyActivationAsync writes a server activation response, and
 * ApplyNamesAsync later refreshes only names and the till number. When an activation names a
 * different business or till and the database already holds data, unsent outbox entries are
 * counted, the database file is backed up if any exist, and every table is emptied before the new
 * identity is written and saved in one final SaveChangesAsync call.
 */
using System.Linq.Expressions;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.EntityFrameworkCore;

namespace Belrorel.Pos.Client.Windows.Activation;

public static class LocalTerminalIdentity
{
    /// <summary>
    /// Returns null when the till row is missing or when its business or store row is missing.
    /// AsNoTracking leaves the returned entities detached, so editing them and calling
    /// SaveChangesAsync on this context writes nothing.
    /// </summary>
    public static async Task<TerminalContext?> LoadAsync(ClientDbContext db, TerminalId terminalId, CancellationToken cancellationToken = default)
    {
        var terminal = await db.Terminals
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == terminalId, cancellationToken);
        if (terminal is null)
        {
            return null;
        }

        var merchant = await db.Merchants
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == terminal.MerchantId, cancellationToken);
        var location = await db.Locations
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == terminal.LocationId, cancellationToken);

        return merchant is null || location is null
            ? null
            : new TerminalContext(merchant, location, terminal);
    }

    public static async Task<ActivationApplyResult> ApplyActivationAsync(
        ClientDbContext db,
        TerminalActivationResponse response,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // All three ids are parsed before anything is read, backed up or deleted.
        var merchantId = MerchantId.Parse(response.Merchant.Id);
        var locationId = LocationId.Parse(response.Location.Id);
        var terminalId = TerminalId.Parse(response.Terminal.Id);
        var now = DateTimeOffset.UtcNow;

        // The identity counts as the same only when the business row exists and a till with this
        // id belongs to it. A new till id under a known business, or a known till id under another
        // business, both count as a change. When the business is missing, the till query is
        // skipped.
        var sameIdentity = await db.Merchants.AnyAsync(m => m.Id == merchantId, cancellationToken)
                           && await db.Terminals.AnyAsync(
                               t => t.Id == terminalId && t.MerchantId == merchantId,
                               cancellationToken);

        var identityChanged = false;
        var discardedUnsyncedCount = 0;
        string? archiveBackupPath = null;
        // A first activation on an empty database skips the backup and the clearing, and
        // identityChanged stays false.
        if (!sameIdentity && await HasAnyDataAsync(db, cancellationToken))
        {
            // Only entries not yet Synced count. For example, 3 pending and 10 synced entries give
            // 3 and trigger a backup, while 0 pending means the data is cleared with no backup.
            // The path can still be null when BackupAsync finds no file to copy.
            discardedUnsyncedCount = await db.OutboxEntries
                .CountAsync(e => e.Status != OutboxStatus.Synced, cancellationToken);
            if (discardedUnsyncedCount > 0)
            {
                archiveBackupPath = await BackupAsync(db, cancellationToken);
            }

            // Clearing also empties the change tracker, so the lookups below find no rows and
            // create fresh ones.
            await ClearAllTablesAsync(db, cancellationToken);
            identityChanged = true;
        }

        var merchant = await db.Merchants.FirstOrDefaultAsync(m => m.Id == merchantId, cancellationToken);
        if (merchant is null)
        {
            merchant = new Merchant { Id = merchantId, Name = response.Merchant.Name, CreatedAt = now, UpdatedAt = now };
            db.Merchants.Add(merchant);
        }
        else
        {
            merchant.Name = response.Merchant.Name;
            merchant.UpdatedAt = now;
        }

        // Set on both newly created and existing business rows.
        merchant.SubscriptionStatus = "Active";

        var location = await db.Locations.FirstOrDefaultAsync(l => l.Id == locationId, cancellationToken);
        if (location is null)
        {
            location = new Location
            {
                Id = locationId,
                MerchantId = merchantId,
                Name = response.Location.Name,
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.Locations.Add(location);
        }
        else
        {
            location.Name = response.Location.Name;
            location.UpdatedAt = now;
        }

        var terminal = await db.Terminals.FirstOrDefaultAsync(t => t.Id == terminalId, cancellationToken);
        if (terminal is null)
        {
            terminal = new Terminal
            {
                Id = terminalId,
                MerchantId = merchantId,
                LocationId = locationId,
                Name = response.Terminal.Name,
                Number = response.Terminal.Number,
                DeviceId = deviceId,
                Platform = "Windows",
                ActivatedAt = now,
                UpdatedAt = now,
            };
            db.Terminals.Add(terminal);
        }
        else
        {
            terminal.Name = response.Terminal.Name;
            // A null number from the server keeps the stored one, while a newly created till takes
            // the number as sent, null included.
            terminal.Number = response.Terminal.Number ?? terminal.Number;
            terminal.Status = "Active";
            terminal.UpdatedAt = now;
        }

        // A null staff list is treated as empty, which makes ApplyEmployeesAsync deactivate every
        // currently active staff member.
        await ApplyEmployeesAsync(db, merchantId, response.Employees ?? Array.Empty<ActivationEmployeeDto>(), now, cancellationToken);

        // One save writes the business, store, till and staff together. The clearing above
        // committed in its own transaction, so it is not undone if this save fails.
        await db.SaveChangesAsync(cancellationToken);
        return new ActivationApplyResult(
            new TerminalContext(merchant, location, terminal),
            identityChanged,
            discardedUnsyncedCount,
            archiveBackupPath);
    }

    /// <summary>
    /// Writes nothing and returns null when the till, business or store row is missing. Each row's
    /// UpdatedAt moves only when its own value differs, so a response that matches the stored names
    /// leaves every timestamp unchanged.
    /// </summary>
    public static async Task<TerminalContext?> ApplyNamesAsync(ClientDbContext db, TerminalMeResponse me, CancellationToken cancellationToken = default)
    {
        var terminalId = TerminalId.Parse(me.Terminal.Id);
        var terminal = await db.Terminals.FirstOrDefaultAsync(t => t.Id == terminalId, cancellationToken);
        if (terminal is null)
        {
            return null;
        }

        var merchant = await db.Merchants.FirstOrDefaultAsync(m => m.Id == terminal.MerchantId, cancellationToken);
        var location = await db.Locations.FirstOrDefaultAsync(l => l.Id == terminal.LocationId, cancellationToken);
        if (merchant is null || location is null)
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        if (merchant.Name != me.Merchant.Name)
        {
            merchant.Name = me.Merchant.Name;
            merchant.UpdatedAt = now;
        }

        if (location.Name != me.Location.Name)
        {
            location.Name = me.Location.Name;
            location.UpdatedAt = now;
        }

        if (terminal.Name != me.Terminal.Name)
        {
            terminal.Name = me.Terminal.Name;
            terminal.UpdatedAt = now;
        }

        // A null number from the server never clears the stored number.
        if (me.Terminal.Number is { } tillNumber && terminal.Number != tillNumber)
        {
            terminal.Number = tillNumber;
            terminal.UpdatedAt = now;
        }

        await db.SaveChangesAsync(cancellationToken);
        return new TerminalContext(merchant, location, terminal);
    }

    /// <summary>
    /// Every Employee row is loaded, not only those of merchantId, and keyed by id. Staff are
    /// matched purely by id against the response.
    /// </summary>
    private static async Task ApplyEmployeesAsync(
        ClientDbContext db,
        MerchantId merchantId,
        IReadOnlyList<ActivationEmployeeDto> employees,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var existing = await db.Employees
            .ToDictionaryAsync(e => e.Id, cancellationToken);
        var seen = new HashSet<EmployeeId>();
        foreach (var dto in employees)
        {
            // Unparsable ids are skipped, and for a repeated id only the first entry is applied.
            if (!EmployeeId.TryParse(dto.Id, out var employeeId) || !seen.Add(employeeId))
            {
                continue;
            }

            // Role names are matched case-insensitively. A null or unknown role falls back to
            // Cashier.
            var role = Enum.TryParse<Belrorel.Pos.Domain.Common.EmployeeRole>(dto.Role, true, out var parsedRole)
                ? parsedRole
                : Belrorel.Pos.Domain.Common.EmployeeRole.Cashier;
            if (existing.TryGetValue(employeeId, out var employee))
            {
                employee.DisplayName = dto.DisplayName;
                employee.Role = role;
                employee.IsActive = dto.IsActive;
                // A missing PIN hash or salt is stored as an empty string.
                employee.PinHash = dto.PinHash ?? string.Empty;
                employee.PinSalt = dto.PinSalt ?? string.Empty;
                employee.UpdatedAt = now;
            }
            else
            {
                // New staff take the activation's business id, while existing rows keep their
                // stored MerchantId.
                db.Employees.Add(new Employee
                {
                    Id = employeeId,
                    MerchantId = merchantId,
                    DisplayName = dto.DisplayName,
                    Role = role,
                    IsActive = dto.IsActive,
                    PinHash = dto.PinHash ?? string.Empty,
                    PinSalt = dto.PinSalt ?? string.Empty,
                    CreatedAt = now,
                    UpdatedAt = now,
                });
            }
        }

        // Active staff absent from the response are deactivated rather than deleted. Rows that are
        // already inactive are left alone, so their UpdatedAt does not move.
        foreach (var employee in existing.Values.Where(e => !seen.Contains(e.Id) && e.IsActive))
        {
            employee.IsActive = false;
            employee.UpdatedAt = now;
        }
    }

    /// <summary>
    /// Only these four tables decide whether a clear is needed. Rows in any other table alone do
    /// not trigger a backup or a clear.
    /// </summary>
    private static async Task<bool> HasAnyDataAsync(ClientDbContext db, CancellationToken cancellationToken)
    {
        return await db.Merchants.AnyAsync(cancellationToken)
               || await db.OutboxEntries.AnyAsync(cancellationToken)
               || await db.Transactions.AnyAsync(cancellationToken)
               || await db.Shifts.AnyAsync(cancellationToken);
    }

    /// <summary>
    /// Copies the database with VACUUM INTO. Returns null when there is no connection string, the
    /// data source is empty, or the database is in memory.
    /// </summary>
    private static async Task<string?> BackupAsync(ClientDbContext db, CancellationToken cancellationToken)
    {
        var connectionString = db.Database.GetConnectionString();
        var builder = connectionString is null
            ? null
            : new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString);
        var dataSource = builder?.DataSource;
        if (string.IsNullOrEmpty(dataSource) || dataSource.Equals(":memory:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A relative data source resolves against the process's current directory.
        var dataSourcePath = Path.GetFullPath(dataSource);
        // The suffix is the UTC time to the second, so two backups taken in the same second get
        // the same target name.
        var backupPath = $"{dataSourcePath}.bak-activation-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
        // VACUUM INTO does not accept a query parameter for the target filename
        // in SQLite, so the path is SQL-escaped.
        var escapedPath = backupPath.Replace("'", "''", StringComparison.Ordinal);
        await db.Database.ExecuteSqlRawAsync($"VACUUM INTO '{escapedPath}'", cancellationToken);
        return backupPath;
    }

    private static async Task ClearAllTablesAsync(ClientDbContext db, CancellationToken cancellationToken)
    {
        // Lists user tables from sqlite_master and skips SQLite's internal tables and the EF
        // migrations history, so the schema's migration record survives the clear.
        var tables = await db.Database.SqlQueryRaw<string>(
                """
                SELECT name AS Value FROM sqlite_master
                WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND name <> '__EFMigrationsHistory'
                """)
            .ToListAsync(cancellationToken);

        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // Deferring foreign-key checks to commit lets the tables be emptied in whatever order
        // sqlite_master lists them. By commit, referencing and referenced rows are both gone.
        await db.Database.ExecuteSqlRawAsync("PRAGMA defer_foreign_keys = ON", cancellationToken);
        foreach (var table in tables)
        {
            // Table names are quoted, with embedded double quotes doubled.
            await db.Database.ExecuteSqlRawAsync(
                $"DELETE FROM \"{table.Replace("\"", "\"\"", StringComparison.Ordinal)}\"",
                cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        // Entities tracked before the delete are dropped, so later lookups on this context do not
        // return rows that no longer exist.
        db.ChangeTracker.Clear();
    }
}
