/*
 * Maps staff time-clock punches to the TimePunches table. It stores the punch type as its integer,
 * caps the text columns, and indexes punches by merchant and by employee together with when they
 * occurred.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Infrastructure.ServerTill;

namespace Belrorel.Pos.Infrastructure.Configurations;

public sealed class TimePunchConfiguration : IEntityTypeConfiguration<TimePunch>
{
    public void Configure(EntityTypeBuilder<TimePunch> builder)
    {
        builder.ToTable("TimePunches");
        builder.HasKey(p => p.Id);

        // The enum is stored as its integer, so the explicit numbers on TimePunchType must not
        // change once rows exist.
        builder.Property(p => p.Type).HasConversion<int>();
        builder.Property(p => p.Source).HasMaxLength(16);
        builder.Property(p => p.Note).HasMaxLength(200);
        builder.Property(p => p.EditedByBelrorelAccountId).HasMaxLength(100);

        // Both indexes end in OccurredAt, which suits time-range lookups for one merchant or one
        // employee.
        builder.HasIndex(p => new { p.MerchantId, p.OccurredAt });
        builder.HasIndex(p => new { p.EmployeeId, p.OccurredAt });

        builder.HasOne<Merchant>().WithMany().HasForeignKey(p => p.MerchantId);
        builder.HasOne<Location>().WithMany().HasForeignKey(p => p.LocationId);
        // Only the terminal link is optional, while merchant, location and employee are required.
        builder.HasOne<Terminal>().WithMany().HasForeignKey(p => p.TerminalId).IsRequired(false);
        builder.HasOne<Employee>().WithMany().HasForeignKey(p => p.EmployeeId);
    }
}
