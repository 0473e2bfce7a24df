/*
 * Adds two shadow columns to CashEvent: an optional approving employee and a training-mode flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Infrastructure.Configurations;

public sealed class CashEventConfiguration : IEntityTypeConfiguration<CashEvent>
{
    /// <summary>
    /// These are the shadow property names; code reads and writes the values through EF.Property or
    /// Entry().Property using these strings.
    /// </summary>
    public const string ApprovedByEmployeeId = "ApprovedByEmployeeId";
    public const string IsTrainingMode = "IsTrainingMode";

    public void Configure(EntityTypeBuilder<CashEvent> builder)
    {
        builder.Property<EmployeeId?>(ApprovedByEmployeeId);

        // There is no navigation on either side, and IsRequired(false) lets the column stay null
        // for events nobody approved.
        builder.HasOne<Employee>()
            .WithMany()
            .HasForeignKey(ApprovedByEmployeeId)
            .IsRequired(false);

        builder.Property<bool>(IsTrainingMode);
    }
}
