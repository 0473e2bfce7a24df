/*
 * Defines a locally stored time punch and how Entity Framework Core maps it to its table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Staff;

/// <summary>
/// Local, offline-capable form of a punch-clock punch (PRD §4.2 — "offline, with
/// sync").
/// </summary>
public sealed class TimePunchRecord
{
    public required string Id { get; init; }
    public required EmployeeId EmployeeId { get; init; }
    public required PunchType Type { get; init; }
    public required DateTimeOffset OccurredAt { get; init; }
}

public sealed class TimePunchRecordConfiguration : IEntityTypeConfiguration<TimePunchRecord>
{
    public void Configure(EntityTypeBuilder<TimePunchRecord> builder)
    {
        builder.HasKey(p => p.Id);
        builder.Property(p => p.Id).HasMaxLength(40);
        // The punch type is stored as its name rather than as a number, with a limit of 16
        // characters.
        builder.Property(p => p.Type).HasConversion<string>().HasMaxLength(16);
        // The employee index lets one person's punches be found without reading every row.
        builder.HasIndex(p => p.EmployeeId);
    }
}
