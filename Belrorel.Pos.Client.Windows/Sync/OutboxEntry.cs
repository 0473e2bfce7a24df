/*
 * Describes one queued server request that is kept locally until it is delivered, and how EF Core
 * maps it to a table. Each entry holds a ready-to-send request (endpoint, method, serialized body,
 * idempotency key) plus retry bookkeeping that the sending code updates. Identity and request
 * fields are init-only, so after insert only Status, the attempt and error fields and SyncedAt can
 * change. The configuration fixes the table name, stores Status as an integer, bounds the string
 * columns, and adds one index for scanning the queue and one for finding entries by entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>One durable outbox entry the sync engine drains to the server.</summary>
public class OutboxEntry
{
    /// <summary>Stable identity for the local row.</summary>
    public required SyncOutboxId Id { get; init; }

    /// <summary>Aggregate type, e.g. <c>Refund</c> or <c>Transaction</c>.</summary>
    public required string EntityType { get; init; }

    /// <summary>16-byte entity primary key (ULID bytes).</summary>
    public required byte[] EntityId { get; init; }

    /// <summary>Operation kind, e.g. <c>Create</c>.</summary>
    public required string Operation { get; init; }

    /// <summary>API endpoint path the engine posts to.</summary>
    public required string Endpoint { get; init; }

    /// <summary>HTTP method (POST or PUT).</summary>
    public required string Method { get; init; }

    /// <summary>JSON-serialized request body.</summary>
    public required string Payload { get; init; }

    /// <summary>Idempotency key the server echoes back on retries.</summary>
    public required IdempotencyKey IdempotencyKey { get; init; }

    /// <summary>Current lifecycle status.</summary>
    public required OutboxStatus Status { get; set; }

    /// <summary>Timestamp when the entry was first written.</summary>
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>Timestamp of the last dispatch attempt; <c>null</c> if never attempted.</summary>
    public DateTimeOffset? LastAttemptAt { get; set; }

    /// <summary>Timestamp when the entry becomes eligible for its next dispatch attempt.</summary>
    public DateTimeOffset? NextAttemptAt { get; set; }

    /// <summary>Total number of dispatch attempts made so far.</summary>
    public int AttemptCount { get; set; }

    /// <summary>Consecutive 5xx/network failures; drives exponential backoff.</summary>
    public int ServerErrorCount { get; set; }

    /// <summary>Last error message from the server or transport; <c>null</c> on success.</summary>
    public string? LastError { get; set; }

    /// <summary>Server error code from the last failed attempt; <c>null</c> on success.</summary>
    public string? LastErrorCode { get; set; }

    /// <summary>Dispatch priority; higher values are dispatched first within the same status.</summary>
    public int Priority { get; init; }

    /// <summary>Monotonically increasing sequence number used for FIFO ordering within a priority level.</summary>
    public required long SequenceNumber { get; init; }

    /// <summary>Timestamp when the server acknowledged this entry; <c>null</c> until synced.</summary>
    public DateTimeOffset? SyncedAt { get; set; }
}

/// <summary>EF configuration for the local <c>OutboxEntries</c> table.</summary>
public sealed class OutboxEntryConfiguration : IEntityTypeConfiguration<OutboxEntry>
{
    /// <summary>Configures table name, primary key, scalar columns, and the drain index.</summary>
    public void Configure(EntityTypeBuilder<OutboxEntry> builder)
    {
        // The table name is set explicitly, so it does not follow the DbSet property name that EF
        // Core would otherwise use.
        builder.ToTable("OutboxEntries");

        // Id is required and init-only, so a row's key is fixed from creation and never changes.
        builder.HasKey(e => e.Id);

        // These lengths become schema column limits: Method's 8 fits "POST" and "PUT", and a
        // producer that writes longer EntityType, Operation or Endpoint values needs the limit and
        // the schema changed together.
        builder.Property(e => e.EntityType).HasMaxLength(64).IsRequired();
        builder.Property(e => e.Operation).HasMaxLength(16).IsRequired();
        builder.Property(e => e.Endpoint).HasMaxLength(256).IsRequired();
        builder.Property(e => e.Method).HasMaxLength(8).IsRequired();
        // Payload has no length cap because serialized bodies vary in size.
        builder.Property(e => e.Payload).IsRequired();
        // Status is stored as its numeric value, so renumbering or reordering OutboxStatus members
        // would change the meaning of rows already stored.
        builder.Property(e => e.Status).HasConversion<int>();
        // LastErrorCode stays nullable (no IsRequired) and is only length-capped.
        builder.Property(e => e.LastErrorCode).HasMaxLength(64);

        // Column order matters: Status first lets a query filter on one status and a due
        // NextAttemptAt, with Priority and SequenceNumber after them so ordering among eligible
        // rows can come from the same index.
        builder.HasIndex(e => new { e.Status, e.NextAttemptAt, e.Priority, e.SequenceNumber })
            .HasDatabaseName("IX_OutboxEntries_Queue");
        // Not unique, so one aggregate, keyed by EntityType plus its 16 id bytes, can have several
        // queued entries.
        builder.HasIndex(e => new { e.EntityType, e.EntityId })
            .HasDatabaseName("IX_OutboxEntries_Entity");
    }
}
