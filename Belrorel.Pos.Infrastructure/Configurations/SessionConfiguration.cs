/*
 * Maps sessions to the Sessions table with an explicit key, a required, length-capped token, and
 * foreign keys to the employee and terminal each session belongs to.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="Session"/>: the session store the bearer-token validator looks every call up against.
///
/// <c>Token</c> is the only value anyone presents; the unique index on <c>Token</c> makes a bearer-token lookup one
/// indexed read.
/// </summary>
public sealed class SessionConfiguration : IEntityTypeConfiguration<Session>
{
    public void Configure(EntityTypeBuilder<Session> builder)
    {
        builder.ToTable("Sessions");
        builder.HasKey(s => s.Id);

        builder.Property(s => s.Token).HasMaxLength(64).IsRequired();
        // Besides speeding up lookups, uniqueness means inserting a session with a token that is
        // already stored fails at the database.
        builder.HasIndex(s => s.Token).IsUnique();

        // Restrict makes the database refuse to delete an employee or terminal while any session
        // still points at it, instead of cascading; those sessions must go first.
        builder.HasOne(s => s.Employee).WithMany().HasForeignKey(s => s.EmployeeId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(s => s.Terminal).WithMany().HasForeignKey(s => s.TerminalId).OnDelete(DeleteBehavior.Restrict);
    }
}
