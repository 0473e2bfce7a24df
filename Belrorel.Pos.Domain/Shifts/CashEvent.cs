/*
 * Records one cash movement into or out of a shift's drawer and the employee who made it, with an
 * optional reason. The amount is stored unsigned and EventType gives the direction. Every field is
 * fixed once the row is built.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Shifts;

public class CashEvent
{
    public required CashEventId Id { get; init; }
    public required ShiftId ShiftId { get; init; }
    public required Belrorel.Pos.Domain.Common.CashEventType EventType { get; init; }

    /// <summary>Always positive — the event_type carries the direction.</summary>
    public required Money Amount { get; init; }

    /// <summary>
    /// Resolved to the Employee navigation below; it is separate from whoever opened or closed the
    /// shift.
    /// </summary>
    public required EmployeeId EmployeeId { get; init; }
    public string? Reason { get; init; }
    public required DateTimeOffset RecordedAt { get; init; }

    // Navigation
    public Shift Shift { get; init; } = null!;
    public Employee Employee { get; init; } = null!;
}
