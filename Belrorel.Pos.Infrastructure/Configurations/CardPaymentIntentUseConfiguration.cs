/*
 * Records which card payment intents have been attached to a transaction, keyed by the intent ID.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Infrastructure.ServerPayments;

namespace Belrorel.Pos.Infrastructure.Configurations;

public sealed class CardPaymentIntentUseConfiguration : IEntityTypeConfiguration<CardPaymentIntentUse>
{
    public void Configure(EntityTypeBuilder<CardPaymentIntentUse> builder)
    {
        builder.ToTable("CardPaymentIntentUses");
        // Because the intent ID is the primary key, it can be stored only once, so a second use of
        // the same intent fails on insert.
        builder.HasKey(u => u.PaymentIntentId);

        builder.Property(u => u.PaymentIntentId).HasMaxLength(255);

        // Serves lookups of the intents that one transaction used.
        builder.HasIndex(u => u.TransactionId);

        builder.HasOne<Transaction>()
            .WithMany()
            .HasForeignKey(u => u.TransactionId);

        builder.HasOne<Merchant>()
            .WithMany()
            .HasForeignKey(u => u.MerchantId);
    }
}
