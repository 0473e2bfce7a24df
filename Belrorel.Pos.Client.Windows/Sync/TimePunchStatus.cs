/*
 * Immutable clock-state record; Since and LastPunchType may be null.
 */
namespace Belrorel.Pos.Client.Windows.Sync;

public sealed record TimePunchStatus(
    string          EmployeeId,
    string          State,
    DateTimeOffset? Since,
    string?         LastPunchType);
