/*
 * Punch types stored as these integers. Zero matches no type.
 */
namespace Belrorel.Pos.Infrastructure.ServerTill;

/// <summary>
/// Clock-in, clock-out, and break start/end marks.
/// </summary>
public enum TimePunchType
{
    ClockIn = 1,
    ClockOut = 2,
    BreakStart = 3,
    BreakEnd = 4,
}
