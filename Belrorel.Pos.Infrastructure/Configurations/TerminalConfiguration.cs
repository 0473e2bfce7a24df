/*
 * Adds two PIN-lockout columns to the terminal table as shadow properties, read by name through
 * the constants here. It also keeps terminal numbers unique within a merchant while allowing any
 * number of unnumbered terminals.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="Terminal"/>. The unique <c>(MerchantId, Number)</c> index is partial: the
/// <c>Number</c> column is nullable, so an unfiltered unique index would reject a second unnumbered terminal — only
/// numbered rows participate in the uniqueness rule.
/// </summary>
public sealed class TerminalConfiguration : IEntityTypeConfiguration<Terminal>
{
    // Shadow property names for the PIN-lockout columns.
    public const string FailedPinAttempts = "FailedPinAttempts";
    public const string PinLockedUntil = "PinLockedUntil";

    /// <summary>
    /// HasDefaultValue(0) sets a database default, so a row inserted without an explicit attempt
    /// count starts at 0.
    /// </summary>
    public void Configure(EntityTypeBuilder<Terminal> builder)
    {
        // PIN-lockout columns as shadow properties: `FailedPinAttempts` defaults to 0 and `PinLockedUntil` is
        // nullable.
        builder.Property<int>(FailedPinAttempts)
            .HasDefaultValue(0);

        // Nullable, so a terminal with no lockout time stored keeps NULL here.
        builder.Property<DateTimeOffset?>(PinLockedUntil);

        // Example: under merchant M, terminals numbered 1 and 2 and any number of NULL-numbered
        // terminals are accepted. A second terminal numbered 1 under M is rejected, while number 1
        // under another merchant is allowed.
        builder.HasIndex(t => new { t.MerchantId, t.Number })
            .IsUnique()
            .HasFilter("\"Number\" IS NOT NULL");
    }
}
