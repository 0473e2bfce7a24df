/*
 * Records sensitive till events as pending rows in the local database and later turns them into
 * upload jobs in the sync outbox. TillAuditLog turns each event into an AuditEventDto, serialized
 * into a PendingAuditEvent tagged with a "merchant|location|terminal" scope string. Record takes
 * that scope from the live session and saves the event itself. RefundIssuedEvent and
 * ShiftVarianceEvent take it from the refund or shift and leave saving to the caller through
 * AddOnce. AuditBatcher.FlushAsync later reads pending rows oldest first, groups them by scope
 * into outbox entries of up to 100 events, and deletes the rows it handled.
 */
using System.Text.Json;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.EntityFrameworkCore;
using Ulid = System.Ulid;

namespace Belrorel.Pos.Client.Windows.Audit;

/// <summary>
/// Records till audit events (void-unpaid sale, discount approval,
/// duplicate-receipt reprint alert, refund reason, shift variance) as
/// PENDING events in local.db, which AuditBatcher ships in batches of at
/// most 100.
///
/// Best-effort and non-blocking: a refusal to record an audit event must
/// never fail or undo the operation being audited, so Record swallows DB
/// errors. EmployeeId is nullable so event types that allow it can still be
/// audited without an employee.
/// </summary>
public sealed class TillAuditLog
{
    /// <summary>
    /// Reasons and receipt numbers longer than these limits are cut by Clip, while details whose
    /// JSON is longer than MaxDetailsJsonLength are dropped in Compose.
    /// </summary>
    public const int MaxReasonLength = 200;
    public const int MaxReceiptNumberLength = 32;
    public const int MaxDetailsJsonLength = 2000;

    /// <summary>
    /// Record calls this for a new context on every save and disposes it afterwards, so audit
    /// writes never share the caller's unsaved changes.
    /// </summary>
    private readonly Func<ClientDbContext> _contextFactory;
    private readonly SessionState _session;

    public TillAuditLog(Func<ClientDbContext> contextFactory, SessionState session)
    {
        _contextFactory = contextFactory;
        _session = session;
    }

    /// <summary>Records <paramref name="type"/> against the current merchant/location/terminal; false on any failure.</summary>
    public bool Record(
        string type,
        EmployeeId? employeeId,
        EmployeeId? approvedBy = null,
        string? reason = null,
        long? amountMinor = null,
        string? receiptNumber = null,
        TransactionId? transactionId = null,
        RefundId? refundId = null,
        IReadOnlyDictionary<string, object>? details = null)
    {
        // Any exception from building or saving becomes a false return, so the caller's own
        // operation carries on whether or not the event was stored.
        try
        {
            var pending = Build(
                type,
                employeeId,
                approvedBy,
                reason,
                amountMinor,
                receiptNumber,
                transactionId,
                refundId,
                details);
            // A null result means there is no current merchant, location or terminal, an unknown
            // type, or a missing required employee, and nothing is written.
            if (pending is null)
            {
                return false;
            }

            using var db = _contextFactory();
            db.PendingAuditEvents.Add(pending);
            db.SaveChanges();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal PendingAuditEvent? Build(
        string type,
        EmployeeId? employeeId,
        EmployeeId? approvedBy,
        string? reason,
        long? amountMinor,
        string? receiptNumber,
        TransactionId? transactionId,
        RefundId? refundId,
        IReadOnlyDictionary<string, object>? details)
    {
        // All three session values must be set, because the scope below needs every part and
        // AuditBatcher only ships scopes that split into exactly three pieces.
        if (_session.CurrentMerchant is not { } merchant
            || _session.CurrentLocation is not { } location
            || _session.CurrentTerminal is not { } terminal)
        {
            return null;
        }

        var scope = $"{merchant.Id}|{location.Id}|{terminal.Id}";
        // The id is random, so every Record call stores a new event; only the static composers
        // below use ids that repeat and can be deduplicated by AddOnce.
        var id = "audit_" + Ulid.NewUlid();
        return Compose(
            id,
            scope,
            _session.IsTrainingMode,
            type,
            employeeId,
            approvedBy,
            reason,
            amountMinor,
            receiptNumber,
            transactionId,
            refundId,
            details);
    }

    /// <summary>
    /// Composes a refund.issued audit event without needing an active
    /// SessionState merchant/location/terminal. Scope comes from the
    /// refund's own merchant/location/terminal.
    /// </summary>
    public static PendingAuditEvent RefundIssuedEvent(
        Refund refund,
        string? reasonCode,
        bool isTrainingMode)
    {
        // The scope comes from the refund itself, so the event stays under the shop, site and till
        // where the refund was made, whatever the session now holds.
        var scope = $"{refund.MerchantId}|{refund.LocationId}|{refund.TerminalId}";
        // A blank or whitespace reason code leaves details null instead of storing an empty entry.
        IReadOnlyDictionary<string, object>? details =
            string.IsNullOrWhiteSpace(reasonCode)
                ? null
                : new Dictionary<string, object> { ["reasonCode"] = reasonCode!, };
        return Compose(
            id: "audit_" + refund.Id.Value,
            scope: scope,
            isTrainingMode: isTrainingMode,
            type: "refund.issued",
            employeeId: refund.EmployeeId,
            approvedBy: refund.ApprovedByEmployeeId,
            reason: refund.Reason,
            amountMinor: Math.Max(0, refund.Total.MinorUnits),
            receiptNumber: ReceiptNumbers.Format(refund.RefundNumber),
            transactionId: refund.OriginalTransactionId,
            refundId: refund.Id,
            details: details);
    }

    /// <summary>
    /// Composes a shift.variance audit event from the close-time figures.
    /// </summary>
    public static PendingAuditEvent ShiftVarianceEvent(
        Shift shift,
        EmployeeId closedBy,
        Money expected,
        Money counted,
        string? note,
        bool isTrainingMode)
    {
        // The raw expected and counted figures are kept in details, so the difference below can be
        // checked against them.
        var details = new Dictionary<string, object>
        {
            ["shiftId"] = shift.Id.ToString(),
            ["expectedMinor"] = expected.MinorUnits,
            ["countedMinor"] = counted.MinorUnits,
        };
        return Compose(
            id: "audit_" + shift.Id.Value,
            scope: $"{shift.MerchantId}|{shift.LocationId}|{shift.TerminalId}",
            isTrainingMode: isTrainingMode,
            type: "shift.variance",
            employeeId: closedBy,
            approvedBy: null,
            reason: note,
            amountMinor: counted.MinorUnits - expected.MinorUnits,
            receiptNumber: null,
            transactionId: null,
            refundId: null,
            details: details);
    }

    private static PendingAuditEvent? Compose(
        string id,
        string scope,
        bool isTrainingMode,
        string type,
        EmployeeId? employeeId,
        EmployeeId? approvedBy,
        string? reason,
        long? amountMinor,
        string? receiptNumber,
        TransactionId? transactionId,
        RefundId? refundId,
        IReadOnlyDictionary<string, object>? details)
    {
        // Unknown types are always rejected, and a null employee is rejected unless
        // AuditEventTypes marks the type as employee-optional.
        if (!AuditEventTypes.All.Contains(type)
            || (employeeId is null && !AuditEventTypes.EmployeeOptional(type)))
        {
            return null;
        }

        // An empty or null input dictionary becomes null, and a non-empty one is copied into a new
        // Dictionary before serialization.
        Dictionary<string, object>? detailsDict = details is { Count: > 0 }
            ? new Dictionary<string, object>(details)
            : null;
        // The length is measured on the JSON with OutboxJson.Options, the same options used for
        // the stored EventJson.
        if (detailsDict is not null
            && JsonSerializer.Serialize(detailsDict, OutboxJson.Options).Length
            > MaxDetailsJsonLength)
        {
            // A shift.variance whose details are too long produces no event at all; every other
            // type is kept and only loses its details.
            if (type == "shift.variance")
            {
                return null;
            }

            detailsDict = null;
        }

        // One timestamp serves as both OccurredAt and CreatedAt, and CreatedAt is the order in
        // which AuditBatcher picks events.
        var occurredAt = DateTimeOffset.UtcNow;
        var dto = new AuditEventDto
        {
            Id = id,
            Type = type,
            OccurredAt = occurredAt,
            EmployeeId = employeeId?.ToString(),
            ApprovedByEmployeeId = approvedBy?.ToString(),
            Reason = Clip(reason, MaxReasonLength),
            AmountMinor = amountMinor,
            ReceiptNumber = Clip(receiptNumber, MaxReceiptNumberLength),
            TransactionId = transactionId?.ToString(),
            RefundId = refundId?.ToString(),
            IsTrainingMode = isTrainingMode,
            Details = detailsDict,
        };
        // EventJson holds the full DTO so AuditBatcher can deserialize it back into an
        // AuditEventDto without rebuilding anything.
        return new PendingAuditEvent
        {
            Id = dto.Id,
            Scope = scope,
            CreatedAt = occurredAt,
            EventJson = JsonSerializer.Serialize(dto, OutboxJson.Options),
        };
    }

    /// <summary>
    /// Queues <paramref name="pending"/> for the next audit upload unless an
    /// event with the same deterministic id is already pending, either in
    /// the context or in the database. Pass the same context the caller
    /// will SaveChanges on, so this check and the caller's changes commit together.
    /// </summary>
    public static void AddOnce(ClientDbContext db, PendingAuditEvent? pending)
    {
        // A null event is ignored.
        if (pending is null)
        {
            return;
        }

        // The Local check finds events already added but not yet saved in this context, which the
        // database query below cannot see; both are needed to stop a duplicate insert.
        bool localPending = db.PendingAuditEvents.Local.Any(e => e.Id == pending.Id);
        if (localPending || db.PendingAuditEvents.Any(e => e.Id == pending.Id))
        {
            return;
        }

        db.PendingAuditEvents.Add(pending);
    }

    private static string? Clip(string? text, int max)
    {
        // Blank text becomes null; other text is trimmed and then cut, so a 250-character reason
        // keeps its first 200 characters.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}

/// <summary>
/// Drains pending audit events into outbox entries, each holding one
/// uploadable body of at most <see cref="MaxBatch"/> AuditEventDtos, all of
/// one scope (merchant|location|terminal). EntityId is the batch's fresh
/// idempotency key. Pending events of the batch's scope are removed once
/// handled; events with a malformed scope are dropped. Returns the number
/// of outbox entries created.
/// </summary>
public static class AuditBatcher
{
    public const int MaxBatch = 100;

    public const string Endpoint = "/api/v1/audit-events";

    public const string EntityType = "AuditEvents";

    public static async Task<int> FlushAsync(
        ClientDbContext db,
        CancellationToken cancellationToken = default)
    {
        var created = 0;
        // Each pass handles one scope and saves; the loop ends only when no pending rows remain,
        // and every pass removes at least the oldest row, so it cannot spin forever.
        while (true)
        {
            // At most MaxBatch of the oldest rows are read per pass, which caps each outbox
            // payload at 100 events.
            var batch = await db.PendingAuditEvents
                .OrderBy(e => e.CreatedAt)
                .Take(MaxBatch)
                .ToListAsync(cancellationToken);
            if (batch.Count == 0)
            {
                return created;
            }

            // The oldest row decides the scope, and rows of other scopes in this read wait for
            // later passes; with 60 rows for A followed by 40 for B, this pass ships 60 and the
            // next ships B.
            var scope = batch[0].Scope;
            var sameScope = batch
                .Where(e => e.Scope == scope)
                .ToList();
            var parts = scope.Split('|');
            var events = sameScope
                .Select(e => JsonSerializer.Deserialize<AuditEventDto>(e.EventJson, OutboxJson.Options))
                .Where(e => e is not null)
                .Select(e => e!)
                .ToList();
            // A scope that does not split into three parts, or has no events left after
            // deserializing, creates no outbox entry, but its rows are still removed below.
            if (parts.Length == 3 && events.Count > 0)
            {
                var request = new AuditEventBatchRequest
                {
                    MerchantId = parts[0],
                    LocationId = parts[1],
                    TerminalId = parts[2],
                    Events = events,
                };
                var now = DateTimeOffset.UtcNow;
                // Each batch gets a new key, and its bytes also serve as EntityId.
                var idempotencyKey = IdempotencyKey.New();
                db.OutboxEntries.Add(new OutboxEntry
                {
                    Id = SyncOutboxId.New(),
                    EntityType = EntityType,
                    EntityId = idempotencyKey.Value.ToByteArray(),
                    Operation = "Create",
                    Endpoint = Endpoint,
                    Method = "POST",
                    Payload = OutboxJson.Serialize(request),
                    IdempotencyKey = idempotencyKey,
                    Status = OutboxStatus.Pending,
                    CreatedAt = now,
                    NextAttemptAt = now,
                    Priority = 0,
                    SequenceNumber = await LocalNumbers.NextOutboxSequenceAsync(db, cancellationToken),
                });
                created++;
            }

            // Removing the handled rows and adding the outbox entry are committed in the same
            // SaveChangesAsync call, so both happen together or neither does.
            db.PendingAuditEvents.RemoveRange(sameScope);
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
