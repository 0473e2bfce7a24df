/*
 * Classifies failed database commands. Other is the zero value, so an unset kind reads as Other.
 */
namespace Belrorel.Pos.Infrastructure;

/// <summary>
/// The kind of database error a command reports: a unique-constraint violation, a foreign-key
/// violation, or anything else.
/// </summary>
public enum DbErrorKind
{
    Other,
    UniqueViolation,
    ForeignKeyViolation,
}
