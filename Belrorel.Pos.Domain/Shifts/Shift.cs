/*
 * Tracks one cash-drawer session at a terminal from opening to close. It holds the opening float,
 * the counted and expected closing amounts and the notes. Opening fields are init-only, while
 * closing fields are nullable and settable, so the same row is completed when the shift closes.
 * Cash events attach through CashEvents.
 */
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Shifts;

public class Shift
{
    public required ShiftId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required LocationId LocationId { get; init; }
    public required TerminalId TerminalId { get; init; }
    public required EmployeeId OpenedByEmployeeId { get; init; }
    public EmployeeId? ClosedByEmployeeId { get; set; }

    public required Money OpeningFloat { get; init; }

    /// <summary>Required — DB NOT NULL once closed_at set; a cashier who doesn't know the float still counts it.</summary>
    public Money? CountedClosingAmount { get; set; }

    /// <summary>opening_float + SUM(cash_events) + cash transactions net of change - cash refunds.</summary>
    public Money? ExpectedClosingAmount { get; set; }

    /// <summary>
    /// Worked example of the expected amount: float 100.00, a 20.00 pay-in and a 5.00 pay-out as
    /// cash events, 50.00 of cash sales net of change and a 10.00 cash refund give 100 + 20 - 5 +
    /// 50 - 10 = 155.00.
    /// </summary>
    public Money? VarianceAmount { get; set; }
    public required DateTimeOffset OpenedAt { get; init; }
    /// <summary>
    /// Stays null while the shift is open.
    /// </summary>
    public DateTimeOffset? ClosedAt { get; set; }
    public string? OpeningNote { get; init; }
    public string? ClosingNote { get; set; }

    // Navigation
    public Merchant Merchant { get; init; } = null!;
    public Terminal Terminal { get; init; } = null!;
    public Employee OpenedBy { get; init; } = null!;
    public Employee? ClosedBy { get; init; }
    public ICollection<CashEvent> CashEvents { get; init; } = [];
}
