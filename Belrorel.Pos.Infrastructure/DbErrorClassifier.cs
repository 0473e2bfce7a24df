/*
 * Maps an EF Core save failure to a DbErrorKind by walking its inner-exception chain. The first
 * Npgsql or SQLite driver exception found decides the result from its error code. Only when the
 * chain holds neither does the method fall back to case-insensitive substring tests on a message.
 * The class is static and stateless, so calls need no order.
 */
namespace Belrorel.Pos.Infrastructure;

/// <summary>
/// Classifies a <see cref="Microsoft.EntityFrameworkCore.DbUpdateException"/> into an actionable
/// category so application services can map database failures to precise domain errors
/// instead of guessing from a generic message or low-level exception type.
/// </summary>
/// <remarks>
/// EF Core's <see cref="Microsoft.EntityFrameworkCore.DbUpdateException"/> only carries the
/// inner driver exception, which is provider specific. The classifier walks the inner
/// exception chain and inspects the driver-provided SQLSTATE (Npgsql) or SQLite extended
/// error code (Microsoft.Data.Sqlite), falling back to the exception message otherwise.
/// </remarks>
public static class DbErrorClassifier
{
    /// <summary>SQLite: SQLITE_CONSTRAINT_UNIQUE (2067).</summary>
    private const int SqliteConstraintUnique = 2067;

    /// <summary>SQLite: SQLITE_CONSTRAINT_PRIMARYKEY (1555).</summary>
    private const int SqliteConstraintPrimaryKey = 1555;

    /// <summary>SQLite: SQLITE_CONSTRAINT_FOREIGNKEY (787).</summary>
    private const int SqliteConstraintForeignKey = 787;

    /// <summary>
    /// Inspects <paramref name="exception"/> and returns the best-effort
    /// <see cref="DbErrorKind"/>.
    /// </summary>
    public static DbErrorKind Classify(Microsoft.EntityFrameworkCore.DbUpdateException exception)
    {
        // The walk starts at InnerException, not at the exception itself. The first driver
        // exception found ends the walk, so a deeper one is never read. With no inner exception
        // the loop does nothing.
        for (System.Exception? current = exception.InnerException; current != null; current = current.InnerException)
        {
            // PostgreSQL (Npgsql): SQLSTATE is exposed directly.
            if (current is Npgsql.PostgresException pg)
            {
                // Any other SQLSTATE returns Other at once and never reaches the message fallback.
                return pg.SqlState switch
                {
                    "23505" => DbErrorKind.UniqueViolation, // unique_violation
                    "23503" => DbErrorKind.ForeignKeyViolation, // foreign_key_violation
                    _ => DbErrorKind.Other
                };
            }

            // SQLite (Microsoft.Data.Sqlite): the extended error code lives in
            // SqliteExtendedErrorCode. PRIMARYKEY constraint failures are also unique
            // violations from the application's perspective.
            if (current is Microsoft.Data.Sqlite.SqliteException sqlite)
            {
                // Only these three extended codes are recognised. Any other SQLite code, including
                // another constraint kind, returns Other without a message check.
                return sqlite.SqliteExtendedErrorCode switch
                {
                    SqliteConstraintPrimaryKey => DbErrorKind.UniqueViolation, // PK constraint = uniqueness in practice
                    SqliteConstraintUnique => DbErrorKind.UniqueViolation,
                    SqliteConstraintForeignKey => DbErrorKind.ForeignKeyViolation,
                    _ => DbErrorKind.Other
                };
            }
        }

        // Fall back to substring matching on the message for the InMemory provider and
        // any other provider that still surfaces a human-readable constraint message.
        string message = exception.InnerException?.Message ?? exception.Message;

        // The foreign-key test runs before the uniqueness test. So a message containing both
        // "FOREIGN KEY" and "unique" yields ForeignKeyViolation. Only the direct inner message is
        // read, or the outer one when there is no inner exception.
        if (message.Contains("FOREIGN KEY", System.StringComparison.OrdinalIgnoreCase))
        {
            return DbErrorKind.ForeignKeyViolation;
        }

        // A message such as "An item with the same key has already been added" matches "same key"
        // here and yields UniqueViolation.
        if (message.Contains("duplicate", System.StringComparison.OrdinalIgnoreCase)
            || message.Contains("unique", System.StringComparison.OrdinalIgnoreCase)
            || message.Contains("same key", System.StringComparison.OrdinalIgnoreCase))
        {
            return DbErrorKind.UniqueViolation;
        }

        // Other is also the result for an unrecognised message, for example a timeout or a check
        // failure.
        return DbErrorKind.Other;
    }
}
