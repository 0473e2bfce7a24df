/*
 * Maps account deletion notices, indexed by account.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Infrastructure.ServerIdentity;

namespace Belrorel.Pos.Infrastructure.Configurations;

public sealed class BelrorelAccountDeletionNoticeConfiguration : IEntityTypeConfiguration<BelrorelAccountDeletionNotice>
{
    public void Configure(EntityTypeBuilder<BelrorelAccountDeletionNotice> builder)
    {
        builder.ToTable("BelrorelAccountDeletionNotices");
        builder.HasKey(n => n.Id);
        // EF and the database never generate Ids, so every notice must carry its Id before insert.
        builder.Property(n => n.Id).ValueGeneratedNever();
        // The index is not unique, so one account may have several notices.
        builder.HasIndex(n => n.AccountId);
    }
}
