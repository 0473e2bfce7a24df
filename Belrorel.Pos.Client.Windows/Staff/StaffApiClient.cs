/*
 * Enumerates the kinds of time punch a till can record (the clock states live in ClockState.cs).
 */
namespace Belrorel.Pos.Client.Windows.Staff;

/// <summary>Kind of time punch.</summary>
public enum PunchType
{
    ClockIn,
    ClockOut,
    BreakStart,
    BreakEnd,
}
