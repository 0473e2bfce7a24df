/*
 * Maps terminal credentials to their own table. It sets a required, length-capped token hash with
 * a unique index, an indexed terminal id, and a capped activating-account id. It adds foreign keys
 * to Terminal and Merchant with no navigation properties on either side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Infrastructure.ServerIdentity;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="TerminalCredential"/> — the terminal bearer credential's row shape.
///
/// <list type="bullet">
/// <item><description><c>TokenHash</c> is a bounded required column with a unique index, since each request does an
/// equality lookup on it.</description></item>
/// <item><description><c>TerminalId</c> is indexed for per-terminal lookups.</description></item>
/// </list>
///
/// No unique constraint on <c>ActivatedByBelrorelAccountId</c> — the same account may activate many terminals.
/// </summary>
public sealed class TerminalCredentialConfiguration : IEntityTypeConfiguration<TerminalCredential>
{
    public void Configure(EntityTypeBuilder<TerminalCredential> builder)
    {
        builder.ToTable("TerminalCredentials");
        builder.HasKey(c => c.Id);

        builder.Property(c => c.TokenHash).HasMaxLength(64).IsRequired();
        // Uniqueness also means two credentials can never share a hash; a duplicate insert fails
        // at the database.
        builder.HasIndex(c => c.TokenHash).IsUnique();
        // Not unique: a terminal may have several credential rows, and this index serves reads
        // that gather them.
        builder.HasIndex(c => c.TerminalId);

        builder.Property(c => c.ActivatedByBelrorelAccountId).HasMaxLength(64);

        // HasOne<Terminal>() with no navigation lambda creates only the foreign-key constraint.
        // Delete behaviour follows EF's convention for the key's nullability.
        builder.HasOne<Terminal>().WithMany().HasForeignKey(c => c.TerminalId);
        builder.HasOne<Domain.Identity.Merchant>().WithMany().HasForeignKey(c => c.MerchantId);
    }
}
