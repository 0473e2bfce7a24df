/*
 * Adds two columns that exist only in the EF model and have no property on the entity. They are
 * reached by name through the public constants.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Sales;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// Two payment-level columns that have no domain home yet (whether the payment was keyed in
/// manually, and the employee who approved it) are persisted as shadow properties on
/// <see cref="TransactionPayment"/>.
/// </summary>
public sealed class TransactionPaymentConfiguration : IEntityTypeConfiguration<TransactionPayment>
{
    /// <summary>
    /// These strings name the shadow properties, and the same names must be passed to EF Core to
    /// read or write them, for example entry.Property(ManualEntry).
    /// </summary>
    public const string ManualEntry = nameof(ManualEntry);
    public const string ApprovedByEmployeeId = nameof(ApprovedByEmployeeId);

    public void Configure(EntityTypeBuilder<TransactionPayment> builder)
    {
        builder.Property<bool>(ManualEntry);

        // The type is nullable to match the optional relationship below, so a payment with no
        // approver stores null.
        builder.Property<Belrorel.Pos.Primitives.Ids.EmployeeId?>(ApprovedByEmployeeId);
        builder.HasOne<Employee>().WithMany()
            .HasForeignKey(ApprovedByEmployeeId)
            .IsRequired(false);
    }
}
