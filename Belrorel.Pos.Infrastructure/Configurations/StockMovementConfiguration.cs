/*
 * Ties each stock movement to the employee who recorded it and blocks deleting that employee,
 * leaving every other movement column to EF's conventions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Inventory;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="StockMovement"/> — the "StockMovements" table.
///
/// The remaining property mappings are EF's defaults off the entity shape. The recording employee is a required
/// reference with <c>OnDelete(Restrict)</c>, so an employee with recorded movements can't be deleted.
/// </summary>
public sealed class StockMovementConfiguration : IEntityTypeConfiguration<StockMovement>
{
    public void Configure(EntityTypeBuilder<StockMovement> builder)
    {
        // WithMany() has no argument, so Employee gets no collection of its movements. The link
        // can only be navigated from the movement side.
        builder.HasOne(m => m.RecordedBy)
            .WithMany()
            .HasForeignKey(m => m.RecordedByEmployeeId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
