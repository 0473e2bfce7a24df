/*
 * Records one audited event for a merchant. It captures who acted and who approved, the location
 * and terminal, the category and severity, the entity touched with optional before and after JSON
 * snapshots, and when the event occurred and was stored. Every field except ServerRecordedAt is
 * init-only, so entries are written once and only the server receipt time is filled in later.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Audit;

public class AuditLog
{
    public required AuditLogId Id { get; init; }
    public required MerchantId MerchantId { get; init; }

    public LocationId? LocationId { get; init; }
    public TerminalId? TerminalId { get; init; }

    /// <summary>
    /// Null when the actor is not an employee, such as an account user recorded in
    /// ActorBelrorelAccountUserId.
    /// </summary>
    public EmployeeId? ActorEmployeeId { get; init; }

    /// <summary>
    /// For events driven by a logged-in Belrorel account user
    /// (admin dashboard actions on POS data) rather than a cashier
    /// device. Populated for admin-driven audit entries.
    /// </summary>
    public string? ActorBelrorelAccountUserId { get; init; }

    public EmployeeId? ApproverEmployeeId { get; init; }

    public required string EventType { get; init; }
    public required AuditEventCategory EventCategory { get; init; }
    public required AuditSeverity Severity { get; init; }

    public required string Description { get; init; }

    public string? TargetEntityType { get; init; }
    public string? TargetEntityId { get; init; }

    public string? BeforeSnapshotJson { get; init; }
    public string? AfterSnapshotJson { get; init; }
    public string? MetadataJson { get; init; }

    public string? IpAddress { get; init; }
    public string? UserAgent { get; init; }

    public required DateTimeOffset OccurredAt { get; init; }
    public DateTimeOffset? ServerRecordedAt { get; set; }

    public Employee? Actor { get; init; }
    public Employee? Approver { get; init; }
}
