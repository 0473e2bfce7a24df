/*
 * Maps one subscription per merchant.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Infrastructure.ServerIdentity;

namespace Belrorel.Pos.Infrastructure.Configurations;

public sealed class MerchantSubscriptionConfiguration : IEntityTypeConfiguration<MerchantSubscription>
{
    public void Configure(EntityTypeBuilder<MerchantSubscription> builder)
    {
        builder.ToTable("MerchantSubscriptions");
        builder.HasKey(s => s.MerchantId);

        builder.Property(s => s.PlanId).HasMaxLength(64);

        // MerchantId is both the key and the foreign key, which makes this one-to-one; with no
        // OnDelete given, EF's default for this required relationship cascades deletion from the
        // merchant.
        builder.HasOne<Merchant>()
            .WithOne()
            .HasForeignKey<MerchantSubscription>(s => s.MerchantId);
    }
}
