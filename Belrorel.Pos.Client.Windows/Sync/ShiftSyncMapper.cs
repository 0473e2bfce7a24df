/*
 * Builds the sync request for one shift as it now stands: the header, every cash event with its
 * approver and training mark, and the opening and closing denomination counts when the caller has
 * them. Money goes out as integer minor units, enums as their names and ids as strings. Cash event
 * amounts are stored unsigned; on the wire a pay-out and a drop are negative, as CashEventDto says.
 */
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>Maps a local shift into the wire type for <c>POST /api/v1/shifts</c>.</summary>
internal static class ShiftSyncMapper
{
    /// <summary>
    /// <paramref name="approvers"/> and <paramref name="training"/> are keyed by cash event id;
    /// an event missing from them goes out unapproved and not training. Only the opening float
    /// supplies the currency.
    /// </summary>
    public static ShiftSyncRequest ToRequest(
        Shift shift,
        IReadOnlyDictionary<CashEventId, EmployeeId> approvers,
        IReadOnlySet<CashEventId> training,
        IReadOnlyList<DenominationCountDto>? openingDenominations = null,
        IReadOnlyList<DenominationCountDto>? closingDenominations = null) => new()
    {
        Id = shift.Id.ToString(),
        MerchantId = shift.MerchantId.ToString(),
        LocationId = shift.LocationId.ToString(),
        TerminalId = shift.TerminalId.ToString(),
        OpenedByEmployeeId = shift.OpenedByEmployeeId.ToString(),
        ClosedByEmployeeId = shift.ClosedByEmployeeId?.ToString(),
        Currency = shift.OpeningFloat.Currency.IsoCode,
        OpeningFloatMinor = shift.OpeningFloat.MinorUnits,
        CountedClosingMinor = shift.CountedClosingAmount?.MinorUnits,
        ExpectedClosingMinor = shift.ExpectedClosingAmount?.MinorUnits,
        VarianceMinor = shift.VarianceAmount?.MinorUnits,
        OpenedAt = shift.OpenedAt,
        ClosedAt = shift.ClosedAt,
        OpeningNote = shift.OpeningNote,
        ClosingNote = shift.ClosingNote,
        // Oldest first, so the log reads in the order the drawer saw it.
        CashEvents = shift.CashEvents.OrderBy(e => e.RecordedAt).Select(e => new CashEventDto
        {
            Id = e.Id.ToString(),
            EventType = e.EventType.ToString(),
            AmountMinor = e.EventType is CashEventType.PayOut or CashEventType.Drop
                ? -e.Amount.MinorUnits
                : e.Amount.MinorUnits,
            EmployeeId = e.EmployeeId.ToString(),
            Reason = e.Reason,
            RecordedAt = e.RecordedAt,
            ApprovedByEmployeeId = approvers.TryGetValue(e.Id, out var approver) ? approver.ToString() : null,
            IsTrainingMode = training.Contains(e.Id),
        }).ToList(),
        OpeningDenominations = openingDenominations,
        ClosingDenominations = closingDenominations,
    };
}
