/*
 * Caps the length of an employee's account-user id column and gives it a plain index, so several
 * employees may share one value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="Employee"/>'s Belrorel account-user id: a short, bounded value with a plain
/// (non-unique) index for fast lookup.
/// </summary>
public sealed class EmployeeAccountLinkConfiguration : IEntityTypeConfiguration<Employee>
{
    public void Configure(EntityTypeBuilder<Employee> builder)
    {
        builder.Property(e => e.BelrorelAccountUserId).HasMaxLength(64);
        // The index is not unique, so a lookup by this id can return more than one employee.
        builder.HasIndex(e => e.BelrorelAccountUserId);
    }
}
