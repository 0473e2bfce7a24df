/*
 * Links each merchant to a single Stripe account.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Infrastructure.ServerPayments;

namespace Belrorel.Pos.Infrastructure.Configurations;

public sealed class MerchantStripeAccountConfiguration : IEntityTypeConfiguration<MerchantStripeAccount>
{
    public void Configure(EntityTypeBuilder<MerchantStripeAccount> builder)
    {
        builder.ToTable("MerchantStripeAccounts");
        // Keyed by MerchantId, so a merchant has at most one account row, and the unique AccountId
        // index stops one account from serving two merchants.
        builder.HasKey(a => a.MerchantId);

        builder.Property(a => a.AccountId).HasMaxLength(64);

        builder.HasIndex(a => a.AccountId).IsUnique();

        // Restrict blocks deleting a merchant that still has an account row.
        builder.HasOne<Merchant>()
            .WithMany()
            .HasForeignKey(a => a.MerchantId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
