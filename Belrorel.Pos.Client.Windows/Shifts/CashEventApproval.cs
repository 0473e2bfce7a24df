/*
 * Stores which employee approved a given cash event, in a separate entity keyed by that event, so
 * the approval is added without changing the event row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Shifts;

/// <summary>
/// Who approved a large cash movement. Separate from CashEvent because
/// approval is a later action on an existing record: that keeps open shifts'
/// expected cash stable while still letting Shift Close show the decision.
/// </summary>
public sealed class CashEventApproval
{
    public required CashEventId CashEventId { get; init; }
    public required EmployeeId ApprovedByEmployeeId { get; init; }
}

public sealed class CashEventApprovalConfiguration : IEntityTypeConfiguration<CashEventApproval>
{
    public void Configure(EntityTypeBuilder<CashEventApproval> builder)
    {
        // With CashEventId as the key, each cash event has at most one approval row; a second row
        // for the same event clashes on the key.
        builder.HasKey(a => a.CashEventId);
    }
}
