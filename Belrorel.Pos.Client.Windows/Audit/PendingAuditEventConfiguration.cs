/*
 * Maps the local queue of unsent audit events to a table. Each row holds a serialized event keyed
 * by Id, with a Scope partition and an indexed CreatedAt.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Belrorel.Pos.Client.Windows.Audit;

/// <summary>
/// One local compliance fact awaiting upload. <c>Scope</c> partitions the queue.
/// </summary>
public sealed class PendingAuditEvent
{
    public required string Id { get; init; }
    public required string Scope { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>The full event envelope (see <see cref="AuditEventDto"/>).</summary>
    public required string EventJson { get; init; }
}

public sealed class PendingAuditEventConfiguration : IEntityTypeConfiguration<PendingAuditEvent>
{
    public void Configure(EntityTypeBuilder<PendingAuditEvent> builder)
    {
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).HasMaxLength(40);
        builder.Property(e => e.Scope).HasMaxLength(120);
        // Indexed so queries that order or filter queued rows by creation time need not scan the
        // whole table.
        builder.HasIndex(e => e.CreatedAt);
    }
}
