/*
 * Records staff time-clock punches and reports where each employee is in the clock cycle.
 * PunchAsync builds a TimePunchRequest from the session's merchant, location and terminal. It then
 * writes a TimePunchRecord and a pending outbox entry with one SaveChangesAsync. LocalStatusAsync
 * replays the latest local record through StateAfter. StatusAsync asks the server only when an API
 * was supplied and HasQueuedPunchAsync finds no undelivered entry for that employee. OptionsFor,
 * Label and StateAfter give the screen its buttons and the state each punch leads to; ClockOut is
 * offered from a break as well as from ClockedIn.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Staff;

/// <summary>
/// A single punch sent to the server: one clock action by one employee at
/// this terminal. The server stamps and echoes back the merchant, location,
/// and terminal; the client sends what it knows so the shape matches.
/// </summary>
public sealed record TimePunchRequest
{
    /// <summary>
    /// PunchAsync uses the same string as the local TimePunchRecord id, so the uploaded punch and
    /// the local row share one key.
    /// </summary>
    public required string Id { get; init; }
    public required string MerchantId { get; init; }
    public required string LocationId { get; init; }
    public required string TerminalId { get; init; }
    public required string EmployeeId { get; init; }

    /// <summary>"ClockIn", "ClockOut", "BreakStart", or "BreakEnd" — the enum name, as the server expects.</summary>
    public required string Type { get; init; }

    /// <summary>
    /// Taken from DateTimeOffset.Now when the punch is made, so it carries the terminal's local
    /// offset and never the upload time.
    /// </summary>
    public required DateTimeOffset OccurredAt { get; init; }
    public string? Note { get; init; }
}

/// <summary>
/// Punch-in / punch-out / breaks — the time-clock terminal mode.
///
/// Built the sales-line way: each punch is saved locally AND queued in the
/// sync outbox in the same transaction, so it exists the instant it's scanned
/// in and is never lost to a crash or a dead internet. A late punch (synced
/// after its occurred-at) keeps its actual timestamp — the server stores when
/// it happened, not when it arrived. And like sales it always succeeds
/// locally: there's no till above it that could say no.
///
/// "Who's clocked in" is answered from this terminal's own history: the
/// server is merchant-wide eventually-consistent, and a clock decision must
/// not depend on a round-trip.
/// </summary>
public sealed class TimeClock
{
    /// <summary>
    /// Every outbox entry this class writes is POSTed to this path.
    /// </summary>
    public const string Endpoint = "/api/v1/time-punches";
    public const int MaxNoteLength = 200;
    /// <summary>
    /// Written into each outbox entry and matched again in HasQueuedPunchAsync, so both sides must
    /// use this one value.
    /// </summary>
    public const string EntityType = "TimePunch";

    private readonly Func<ClientDbContext> _contextFactory;
    private readonly SessionState _session;
    /// <summary>
    /// When null, StatusAsync never asks the server and answers from local history only.
    /// </summary>
    private readonly ITillApi? _api;

    public TimeClock(Func<ClientDbContext> contextFactory, SessionState session, ITillApi? api = null)
    {
        _contextFactory = contextFactory;
        _session = session;
        _api = api;
    }

    /// <summary>What an employee in <paramref name="state"/> may do next.</summary>
    public static IReadOnlyList<PunchType> OptionsFor(ClockState state) => state switch
    {
        ClockState.ClockedIn => [PunchType.BreakStart, PunchType.ClockOut],
        ClockState.OnBreak => [PunchType.BreakEnd, PunchType.ClockOut],
        _ => [PunchType.ClockIn]
    };

    /// <summary>
    /// A value outside the four named types falls back to its enum name.
    /// </summary>
    public static string Label(PunchType type) => type switch
    {
        PunchType.ClockIn => "Clock in",
        PunchType.ClockOut => "Clock out",
        PunchType.BreakStart => "Start break",
        PunchType.BreakEnd => "End break",
        _ => type.ToString()
    };

    /// <summary>The state an employee is left in after a punch of <paramref name="type"/>.</summary>
    public static ClockState StateAfter(PunchType type) => type switch
    {
        PunchType.ClockIn or PunchType.BreakEnd => ClockState.ClockedIn,
        PunchType.BreakStart => ClockState.OnBreak,
        _ => ClockState.ClockedOut
    };

    /// <summary>
    /// Reads only this terminal's database, so a punch made at another terminal is never seen here.
    /// An employee with no records gets ClockStatus.Out.
    /// </summary>
    public async Task<ClockStatus> LocalStatusAsync(EmployeeId employeeId, CancellationToken cancellationToken = default)
    {
        await using var db = _contextFactory();
        // All of the employee's records are loaded and then ordered in memory, and the latest
        // OccurredAt decides. Example: ClockIn at 09:00 and BreakStart at 12:00 leave BreakStart
        // last, so the result is OnBreak since 12:00.
        var last = (await db.TimePunchRecords.AsNoTracking()
            .Where(p => p.EmployeeId == employeeId)
            .ToListAsync(cancellationToken))
            .OrderBy(p => p.OccurredAt)
            .LastOrDefault();

        return last is null
            ? ClockStatus.Out
            : new ClockStatus(StateAfter(last.Type), last.OccurredAt);
    }

    /// <summary>
    /// Where this employee is in the clock cycle. Local history decides —
    /// and once a punch has left the device, the server's answer overrides
    /// it, because another terminal may have clocked them out since.
    /// </summary>
    public async Task<ClockStatus> StatusAsync(EmployeeId employeeId, CancellationToken cancellationToken = default)
    {
        // Computed first so every fallback below can return it.
        var local = await LocalStatusAsync(employeeId, cancellationToken);
        // A queued punch means the server has not yet seen this employee's latest action, so its
        // answer could be behind local history.
        if (_api is null || await HasQueuedPunchAsync(employeeId, cancellationToken))
            return local;

        // Any result other than Ok falls through to the local status at the end.
        if (await _api.GetPunchStatusAsync(employeeId, cancellationToken) is TillApiResult<TimePunchStatus>.Ok ok)
        {
            // Any state string other than "clocked_in" or "on_break" maps to ClockedOut.
            var state = ok.Value.State switch
            {
                "clocked_in" => ClockState.ClockedIn,
                "on_break" => ClockState.OnBreak,
                _ => ClockState.ClockedOut
            };
            // Since comes from the server, so it can be the time of a punch made at another
            // terminal.
            return new ClockStatus(state, ok.Value.Since);
        }

        return local;
    }

    /// <summary>
    /// Records one punch: the local row and the outbox entry in one
    /// transaction, then returns the employee's new state. Always succeeds.
    /// </summary>
    public async Task<ClockStatus> PunchAsync(
        EmployeeId employeeId, PunchType type, string? note = null, CancellationToken cancellationToken = default)
    {
        // If any of these three is missing, the method throws before anything is written.
        var merchant = _session.CurrentMerchant;
        var location = _session.CurrentLocation;
        var terminal = _session.CurrentTerminal;
        if (merchant is null || location is null || terminal is null)
            throw new InvalidOperationException("This till isn't set up.");
        // This one timestamp feeds the request, the local row and the outbox entry's CreatedAt and
        // NextAttemptAt, so all of them agree.
        var occurredAt = DateTimeOffset.Now;
        // Created before any write so the payload and the local record carry the same id.
        var id = $"{TimePunchId.Prefix}_{Ulid.NewUlid()}";

        // A null or whitespace-only note becomes null; other notes are trimmed before the length
        // check, so outer spaces don't count toward the limit. Example: a 250-character note is
        // cut to its first 200 characters.
        var trimmedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (trimmedNote is not null && trimmedNote.Length > MaxNoteLength)
            trimmedNote = trimmedNote[..MaxNoteLength];

        // Serialized into the outbox payload, so the note travels only here and not in the local
        // record.
        var request = new TimePunchRequest
        {
            Id = id,
            MerchantId = merchant.Id.ToString(),
            LocationId = location.Id.ToString(),
            TerminalId = terminal.Id.ToString(),
            EmployeeId = employeeId.ToString(),
            Type = type.ToString(),
            OccurredAt = occurredAt,
            Note = trimmedNote
        };

        await using var db = _contextFactory();
        db.TimePunchRecords.Add(new TimePunchRecord
        {
            Id = id,
            EmployeeId = employeeId,
            Type = type,
            OccurredAt = occurredAt
        });
        // EntityId holds the employee's ULID bytes rather than the punch id, which is what
        // HasQueuedPunchAsync looks up. NextAttemptAt equals occurredAt, so the entry can be sent
        // at once.
        db.OutboxEntries.Add(new OutboxEntry
        {
            Id = SyncOutboxId.New(),
            EntityType = EntityType,
            EntityId = employeeId.Value.ToByteArray(),
            Operation = type.ToString(),
            Endpoint = Endpoint,
            Method = "POST",
            Payload = OutboxJson.Serialize(request),
            IdempotencyKey = IdempotencyKey.New(),
            Status = OutboxStatus.Pending,
            SequenceNumber = await LocalNumbers.NextOutboxSequenceAsync(db, cancellationToken),
            CreatedAt = occurredAt,
            NextAttemptAt = occurredAt,
            Priority = 0
        });
        // This single call saves both rows, and EF Core runs it in one transaction on a relational
        // provider, so either both rows exist or neither does.
        await db.SaveChangesAsync(cancellationToken);
        // The state comes from the punch type alone with no reread; BreakStart, for example,
        // returns OnBreak since occurredAt.
        return new ClockStatus(StateAfter(type), occurredAt);
    }

    /// <summary>
    /// Does this employee have a punch in the outbox that has not reached the server yet?
    ///
    /// Keyed on the entity id like every other per-employee outbox decision
    /// in the till — entity_id is this employee's ULID bytes and
    /// nothing else uses them.
    /// </summary>
    private async Task<bool> HasQueuedPunchAsync(EmployeeId employeeId, CancellationToken cancellationToken)
    {
        await using var db = _contextFactory();
        // Same byte form that PunchAsync stores in EntityId. An entry counts until it is Synced
        // (or dead-lettered), as in every other outbox reader; after that the server is asked again.
        var bytes = employeeId.Value.ToByteArray();
        return await db.OutboxEntries.AnyAsync(
            e => e.EntityType == EntityType
                && e.EntityId == bytes
                && e.Status != OutboxStatus.Synced
                && e.Status != OutboxStatus.DeadLetter,
            cancellationToken);
    }
}
