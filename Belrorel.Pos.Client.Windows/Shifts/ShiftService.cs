/*
 * Runs a terminal's cashier shift against the local database: opening it with a float, recording
 * cash events, building mid-shift and closing reports, and closing it with a counted drawer. Each
 * path that changes a shift first gets the instance the context tracks, with its cash events
 * loaded. It then adds its rows and appends an outbox entry that serialises the shift as it now
 * stands. All of these are persisted by a single SaveChangesAsync. Session state supplies the
 * merchant, location, terminal and employee, and is given the current shift once each save
 * succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Shifts;

/// <summary>
/// Operates the device's terminal's shift — the drawer count.
/// <para>
/// Opening a shift, recording a cash event and closing a shift each enqueue the shift document
/// to the outbox in the same database save as the change itself.
/// </para>
/// </summary>
public sealed class ShiftService(ClientDbContext db, SessionState session)
{
    /// <summary>
    /// Every shift sync entry posts to this one endpoint; the entry's Operation (Create, Update or
    /// Close) is what tells them apart.
    /// </summary>
    private const string ShiftEndpoint = "/api/v1/shifts";

    private readonly ClientDbContext _db = db;
    private readonly SessionState _session = session;

    /// <summary>
    /// The open shift on this device's terminal, if any.
    /// </summary>
    public async Task<Shift?> GetActiveShiftAsync(TerminalId terminalId, CancellationToken cancellationToken = default) =>
        await _db.Shifts.Include(s => s.CashEvents)
            .FirstOrDefaultAsync(s => s.TerminalId == terminalId && s.ClosedAt == null, cancellationToken);

    /// <summary>
    /// Opens a new shift with the given opening float (the "petty cash" loaded into the till).
    /// <paramref name="denominations"/> is the counted note/coin breakdown — optional, carried on
    /// the sync request and kept alongside the shift here; it doesn't change the total that
    /// reconciles against the drawer.
    /// </summary>
    public async Task<Shift> OpenShiftAsync(
        Money openingFloat,
        string? openingNote,
        CancellationToken cancellationToken = default,
        IReadOnlyList<DenominationCountDto>? denominations = null)
    {
        // The count is checked before any session lookup or database work, so a mismatch throws
        // with nothing added. For example, a float of 10000 minor units with notes totalling 9500
        // is rejected here.
        CheckCount(openingFloat, denominations);

        var merchant = _session.CurrentMerchant ?? throw new InvalidOperationException("No merchant in session.");
        var location = _session.CurrentLocation ?? throw new InvalidOperationException("No location in session.");
        var terminal = _session.CurrentTerminal ?? throw new InvalidOperationException("No terminal in session.");
        var employee = _session.CurrentEmployee ?? throw new InvalidOperationException("No employee in session.");

        // A terminal may have only one open shift, meaning one whose ClosedAt is null.
        if (await GetActiveShiftAsync(terminal.Id, cancellationToken) is { } existing)
        {
            throw new InvalidOperationException($"Terminal {terminal.Id} already has an open shift ({existing.Id}).");
        }

        // One timestamp feeds OpenedAt and the outbox entry's CreatedAt and NextAttemptAt, so they
        // match exactly.
        var now = DateTimeOffset.UtcNow;
        var shift = new Shift
        {
            Id = ShiftId.New(),
            MerchantId = merchant.Id,
            LocationId = location.Id,
            TerminalId = terminal.Id,
            OpenedByEmployeeId = employee.Id,
            OpeningFloat = openingFloat,
            OpenedAt = now,
            OpeningNote = openingNote
        };
        _db.Shifts.Add(shift);
        // With no breakdown, no denomination row is stored; CloseShiftAsync creates one later if a
        // closing count arrives.
        if (denominations is not null)
        {
            _db.ShiftDenominationCounts.Add(new ShiftDenominationCount
            {
                ShiftId = shift.Id,
                OpeningJson = Denominations.Serialize(denominations),
            });
        }
        // A new shift has no cash events yet, so the approver and training lookups inside return
        // empty without querying.
        _db.OutboxEntries.Add(await BuildOutboxEntryAsync(shift, "Create", now, cancellationToken, openingDenominations: denominations));
        await _db.SaveChangesAsync(cancellationToken);
        // The session learns of the shift only after the save succeeds, so a failed save leaves
        // the session's current shift as it was.
        _session.SetCurrentShift(shift);
        return shift;
    }

    /// <summary>
    /// Records a manual cash event (float IN, pay OUT, correction, ...) on the shift. When
    /// <see cref="SessionState.IsTrainingMode"/> is on, a marker row flags the event as
    /// training-only so it's left out of the shift's reports.
    /// </summary>
    public async Task<CashEvent> RecordCashEventAsync(
        Shift shift,
        CashEventType eventType,
        Money amount,
        string? reason,
        EmployeeId? recordedBy = null,
        EmployeeId? approvedBy = null,
        CancellationToken cancellationToken = default)
    {
        var original = shift;
        // The caller's object may be stale, so the tracked instance with CashEvents loaded is
        // used; the new event then lands in the collection EF is tracking, and the payload sees
        // every event.
        shift = await LoadTrackedShiftAsync(shift.Id, cancellationToken);
        // Both the caller's copy and the tracked instance are checked, so a shift closed in either
        // view is refused.
        if (original.ClosedAt is not null || shift.ClosedAt is not null)
        {
            throw new InvalidOperationException($"Shift {shift.Id} is already closed.");
        }
        // NoSale is the only type allowed a zero amount (it moves no cash); every other type
        // needs at least one minor unit.
        if (eventType != CashEventType.NoSale && amount.MinorUnits <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), "Cash event amount must be positive.");
        }

        // An explicit recordedBy wins; the session employee is required only when it is null.
        var employeeId = recordedBy ?? (_session.CurrentEmployee
            ?? throw new InvalidOperationException("No employee in session.")).Id;
        var now = DateTimeOffset.UtcNow;
        var entry = new CashEvent
        {
            Id = CashEventId.New(),
            ShiftId = shift.Id,
            EventType = eventType,
            Amount = amount,
            EmployeeId = employeeId,
            Reason = reason,
            RecordedAt = now,
        };
        // Adding to the tracked collection is what makes EF insert the event on save.
        shift.CashEvents.Add(entry);
        if (_session.IsTrainingMode)
        {
            // The marker keys on the event id; the report inputs and the sync payload use these
            // markers to set training events apart.
            _db.TrainingCashEvents.Add(new TrainingCashEvent { CashEventId = entry.Id });
        }

        // A supervisor confirmed this event — persist their identity alongside it so it
        // survives reload.
        if (approvedBy is not null)
        {
            _db.CashEventApprovals.Add(new CashEventApproval { CashEventId = entry.Id, ApprovedByEmployeeId = approvedBy.Value });
        }

        // The Update payload carries the whole shift, including the event just added.
        _db.OutboxEntries.Add(await BuildOutboxEntryAsync(shift, "Update", now, cancellationToken));
        await _db.SaveChangesAsync(cancellationToken);

        // The session's shift is swapped only if it is this same shift, so it holds the tracked
        // instance with the new event rather than an older copy.
        RefreshSessionShift(shift);
        return entry;
    }

    /// <summary>
    /// Closes a shift (blind count) and builds its end-of-shift Z report from the shift's
    /// transactions/refunds. Enqueues the closed shift to the outbox in the same database save.
    /// </summary>
    public async Task<ZReport> CloseShiftAsync(
        Shift shift,
        Money countedClosing,
        string? closingNote,
        CancellationToken cancellationToken = default,
        IReadOnlyList<DenominationCountDto>? denominations = null)
    {
        // Same count rule as on opening, applied before the shift is even loaded.
        CheckCount(countedClosing, denominations);

        // A shift handed in from stale UI state may not carry the cash events/payments the report
        // needs; always close against the instance the context is actually tracking.
        var original = shift;
        shift = await LoadTrackedShiftAsync(shift.Id, cancellationToken);
        if (original.ClosedAt is not null || shift.ClosedAt is not null)
        {
            throw new InvalidOperationException($"Shift {shift.Id} is already closed.");
        }
        var closingEmployee = _session.CurrentEmployee
            ?? throw new InvalidOperationException("No employee in session.");
        // Counts in a currency other than the opening float's are refused before the report is
        // built.
        if (countedClosing.Currency != shift.OpeningFloat.Currency)
        {
            throw new InvalidOperationException(
                $"Counted closing currency {countedClosing.Currency} doesn't match shift currency {shift.OpeningFloat.Currency}.");
        }

        // The report is computed after ClosedAt and ClosedBy are set, so it carries the close
        // time, but before the Closing event is added, and cashEvents is a separate list, so the
        // closing count is not counted as a cash event in it.
        var now = DateTimeOffset.UtcNow;
        shift.ClosedAt = now;
        shift.ClosedByEmployeeId = closingEmployee.Id;
        var (transactions, refunds, cashEvents) = await LoadReportInputsAsync(shift, cancellationToken);
        var report = ZReportCalculator.Build(shift, transactions, refunds, cashEvents, countedClosing);

        shift.CountedClosingAmount = countedClosing;
        // Expected amount and variance are copied from the report, so the stored shift figures
        // match the returned Z report.
        shift.ExpectedClosingAmount = report.Cash.ExpectedClosing;
        shift.VarianceAmount = report.Cash.Variance;
        shift.ClosingNote = closingNote;

        // The blind count is itself a cash fact — record it as a cash event on the shift.
        shift.CashEvents.Add(new CashEvent
        {
            Id = CashEventId.New(),
            ShiftId = shift.Id,
            EventType = CashEventType.Closing,
            Amount = countedClosing,
            EmployeeId = closingEmployee.Id,
            Reason = closingNote,
            RecordedAt = now,
        });

        // This query is tracked, so changing ClosingJson on an existing row is saved; its
        // OpeningJson is also read for the returned report.
        var shiftDenominationCount = await _db.ShiftDenominationCounts
            .FirstOrDefaultAsync(c => c.ShiftId == shift.Id, cancellationToken);
        if (denominations is not null)
        {
            // A shift opened without a breakdown has no row, so one is created holding only the
            // closing count.
            if (shiftDenominationCount is null)
            {
                shiftDenominationCount = new ShiftDenominationCount { ShiftId = shift.Id };
                _db.ShiftDenominationCounts.Add(shiftDenominationCount);
            }
            shiftDenominationCount.ClosingJson = Denominations.Serialize(denominations);
        }

        // Built after the closing fields and Closing event are set, so the Close payload
        // carries the final shift.
        _db.OutboxEntries.Add(await BuildOutboxEntryAsync(shift, "Close", now, cancellationToken, closingDenominations: denominations));

        // The variance audit record joins the same save, so it is written only if the close is.
        TillAuditLog.AddOnce(_db, TillAuditLog.ShiftVarianceEvent(
            shift, closingEmployee.Id, report.Cash.ExpectedClosing, countedClosing,
            closingNote, isTrainingMode: _session.IsTrainingMode));
        await _db.SaveChangesAsync(cancellationToken);

        // The session's current shift is cleared only after the save goes through.
        _session.SetCurrentShift(null);
        // The calculator leaves the denomination lists out; the opening list comes from the stored
        // JSON and the closing list from the caller, null if none was given.
        return report with
        {
            OpeningDenominations = Denominations.ForReport(Denominations.Parse(shiftDenominationCount?.OpeningJson)),
            ClosingDenominations = Denominations.ForReport(denominations),
        };
    }

    /// <summary>
    /// Builds an X report (mid-shift) without closing the shift.
    /// </summary>
    public async Task<ZReport> BuildXReportAsync(Shift shift, CancellationToken cancellationToken = default)
    {
        // Reads the tracked shift but changes and saves nothing; the null counted amount marks the
        // report as having no closing count.
        shift = await LoadTrackedShiftAsync(shift.Id, cancellationToken);
        var (transactions, refunds, cashEvents) = await LoadReportInputsAsync(shift, cancellationToken);
        // Read-only lookup, so the row isn't tracked.
        var openingDenominationCount = await _db.ShiftDenominationCounts.AsNoTracking()
            .FirstOrDefaultAsync(c => c.ShiftId == shift.Id, cancellationToken);
        var report = ZReportCalculator.Build(shift, transactions, refunds, cashEvents, null);
        return report with
        {
            OpeningDenominations = Denominations.ForReport(Denominations.Parse(openingDenominationCount?.OpeningJson)),
        };
    }

    private async Task<(List<Transaction> Transactions, List<Refund> Refunds, List<CashEvent> CashEvents)>
        LoadReportInputsAsync(Shift shift, CancellationToken cancellationToken)
    {
        // Transactions are taken without a training filter; only refunds and cash events are
        // filtered. Payments are loaded with each transaction and refund.
        var transactions = await _db.Transactions
            .Include(t => t.Payments)
            .Where(t => t.ShiftId == shift.Id)
            .ToListAsync(cancellationToken);

        // Training-mode refunds and cash events exist purely for the trainee's own practice —
        // excluded from the report.
        var trainingRefunds = _db.RefundExtras.Where(e => e.IsTrainingMode).Select(e => e.RefundId);
        var refunds = await _db.Refunds
            .Include(r => r.Payments)
            .Where(r => r.ShiftId == shift.Id && !trainingRefunds.Contains(r.Id))
            .ToListAsync(cancellationToken);

        var training = await LoadTrainingEventsAsync(shift, cancellationToken);
        // Events come from the tracked collection, so any added but not yet saved are included
        // unless marked as training.
        var cashEvents = shift.CashEvents.Where(e => !training.Contains(e.Id)).ToList();

        return (transactions, refunds, cashEvents);
    }

    /// <summary>
    /// Loads the subset of <paramref name="shift"/>'s cash events marked as training-only.
    /// The markers are queried first (rather than only filtering <c>_db.TrainingCashEvents.Local</c>)
    /// so markers already in the database are materialised into the change tracker, and markers
    /// added but not yet saved are still seen.
    /// </summary>
    private async Task<IReadOnlySet<CashEventId>> LoadTrainingEventsAsync(Shift shift, CancellationToken cancellationToken)
    {
        var ids = shift.CashEvents.Select(e => e.Id).ToList();
        // With no events there is nothing to match, so the database query is skipped.
        if (ids.Count == 0)
        {
            return new HashSet<CashEventId>();
        }

        // Pulls matching markers into the change tracker; Local then holds both saved markers and
        // ones added but not yet saved.
        await _db.TrainingCashEvents.Where(t => ids.Contains(t.CashEventId)).LoadAsync(cancellationToken);
        var wanted = ids.ToHashSet();
        return _db.TrainingCashEvents.Local.Where(t => wanted.Contains(t.CashEventId)).Select(t => t.CashEventId).ToHashSet();
    }

    private async Task<Shift> LoadTrackedShiftAsync(ShiftId shiftId, CancellationToken cancellationToken)
    {
        // The context's own instance is returned when it has one, so edits pending on it are kept
        // and every caller works on the same object.
        var tracked = _db.Shifts.Local.FirstOrDefault(s => s.Id == shiftId);
        if (tracked is not null)
        {
            var cashEvents = _db.Entry(tracked).Collection(s => s.CashEvents);
            // Cash events are loaded only once per tracked shift.
            if (!cashEvents.IsLoaded)
            {
                await cashEvents.LoadAsync(cancellationToken);
            }
            return tracked;
        }

        // Not tracked yet: one query with events included; an unknown id throws.
        var loaded = await _db.Shifts.Include(s => s.CashEvents).FirstOrDefaultAsync(s => s.Id == shiftId, cancellationToken);
        return loaded ?? throw new InvalidOperationException($"Shift {shiftId} not found.");
    }

    private void RefreshSessionShift(Shift tracked)
    {
        if (_session.CurrentShift is not null && _session.CurrentShift.Id == tracked.Id)
        {
            _session.SetCurrentShift(tracked);
        }
    }

    /// <summary>
    /// When a count is supplied, its total must reconcile against the stated amount — the notes
    /// and coins counted are the same drawer cash the report reconciles.
    /// </summary>
    private static void CheckCount(Money declared, IReadOnlyList<DenominationCountDto>? counts)
    {
        // No breakdown supplied means there is nothing to check.
        if (counts is null)
        {
            return;
        }

        // Every counted note and coin must belong to the declared amount's currency.
        if (!Denominations.AreValid(declared.Currency.IsoCode, counts))
        {
            throw new InvalidOperationException("Those notes and coins aren't this store's currency.");
        }
        // Compared in minor units and must match exactly: counts totalling 10050 against a
        // declared 10000 throw.
        if (Denominations.Total(counts) != declared.MinorUnits)
        {
            throw new InvalidOperationException(
                $"The notes and coins add up to {new Money(Denominations.Total(counts), declared.Currency)}, not {declared}.");
        }
    }

    private async Task<OutboxEntry> BuildOutboxEntryAsync(Shift shift, string operation, DateTimeOffset now, CancellationToken cancellationToken, IReadOnlyList<DenominationCountDto>? openingDenominations = null, IReadOnlyList<DenominationCountDto>? closingDenominations = null)
    {
        // Approvers and training markers are looked up per event, since the cash event rows don't
        // carry them.
        var approvers = await LoadApproversAsync(shift, cancellationToken);
        var training = await LoadTrainingEventsAsync(shift, cancellationToken);
        // EntityId holds the shift id's value as bytes.
        return new OutboxEntry
        {
            Id = SyncOutboxId.New(),
            EntityType = nameof(Shift),
            EntityId = shift.Id.Value.ToByteArray(),
            Operation = operation,
            Endpoint = ShiftEndpoint,
            Method = "POST",
            Payload = OutboxJson.Serialize(ShiftSyncMapper.ToRequest(shift, approvers, training, openingDenominations, closingDenominations)),
            // A fresh key per entry keeps the Create, Update and Close entries for one shift distinct
            // from each other.
            IdempotencyKey = IdempotencyKey.New(),
            // Pending with NextAttemptAt equal to now makes the entry eligible for sending at once.
            Status = OutboxStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
            Priority = 0,
            SequenceNumber = await NextSequenceNumberAsync(cancellationToken),
        };
    }

    /// <summary>
    /// The supervisors who confirmed this shift's manual cash events, keyed by event — the
    /// device-local identity the payload needs but the cash event itself doesn't carry.
    /// </summary>
    private async Task<IReadOnlyDictionary<CashEventId, EmployeeId>> LoadApproversAsync(Shift shift, CancellationToken cancellationToken)
    {
        var ids = shift.CashEvents.Select(e => e.Id).ToList();
        // Same short-circuit as for training markers: no events means no query.
        if (ids.Count == 0)
        {
            return new Dictionary<CashEventId, EmployeeId>();
        }

        await _db.CashEventApprovals.Where(a => ids.Contains(a.CashEventId)).LoadAsync(cancellationToken);
        var wanted = ids.ToHashSet();
        // ToDictionary throws if two approvals share an event; RecordCashEventAsync adds at most
        // one per event.
        return _db.CashEventApprovals.Local.Where(a => wanted.Contains(a.CashEventId))
            .ToDictionary(a => a.CashEventId, a => a.ApprovedByEmployeeId);
    }

    private async Task<long> NextSequenceNumberAsync(CancellationToken cancellationToken)
    {
        // One past the highest sequence number in the outbox.
        var latest = await _db.OutboxEntries.Select(e => (long?)e.SequenceNumber).MaxAsync(cancellationToken);
        return (latest ?? 0) + 1;
    }
}
