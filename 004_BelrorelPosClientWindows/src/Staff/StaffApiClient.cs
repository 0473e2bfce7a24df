/*
 * Enumerates an employee's clock states and the kinds of time punch a till can record.
 */
namespace Belrorel.Pos.Client.Windows.Staff;

/// <summary>Clock state of an employee.</summary>
public enum ClockState
{
    ClockedOut,
    ClockedIn,
    OnBreak,
}

/// <summary>Kind of time punch.</summary>
public enum PunchType
{
    ClockIn,
    ClockOut,
    BreakStart,
    BreakEnd,
}
