/*
 * Maps tender holds to their own table. The kind is stored as a number, the consuming transaction
 * id is indexed, and foreign keys point to merchant, terminal and employee, plus an optional gift
 * card or customer. No relationship has a navigation property, so code loads related rows by id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Domain.GiftCards;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Infrastructure.ServerTill;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="TenderHold"/> — a tender reservation made at checkout, consumed when the order is
/// accepted or released on cancel or expiry.
///
/// The hold kind is stored as an integer. A hold points at a gift card or a customer (for store credit) through
/// optional foreign keys, and is found for consumption by the transaction that consumed it.
/// </summary>
public sealed class TenderHoldConfiguration : IEntityTypeConfiguration<TenderHold>
{
    public void Configure(EntityTypeBuilder<TenderHold> builder)
    {
        builder.ToTable("TenderHolds");
        builder.HasKey(h => h.Id);

        // Store the kind as an int so renaming an enum member doesn't change stored data.
        builder.Property(h => h.Kind).HasConversion<int>();

        // Consume lookup: acceptance finds the hold to consume by this reference.
        builder.HasIndex(h => h.ConsumedByTransactionId);

        // These three links take their requiredness from the key properties' nullability, while
        // the gift-card and customer links are made optional explicitly below.
        builder.HasOne<Merchant>().WithMany().HasForeignKey(h => h.MerchantId);
        builder.HasOne<Terminal>().WithMany().HasForeignKey(h => h.TerminalId);
        builder.HasOne<Employee>().WithMany().HasForeignKey(h => h.EmployeeId);
        // Optional: a hold with a NULL GiftCardId skips the gift-card check, and a hold with a
        // NULL CustomerId skips the customer check.
        builder.HasOne<GiftCard>().WithMany().HasForeignKey(h => h.GiftCardId).IsRequired(required: false);
        builder.HasOne<Customer>().WithMany().HasForeignKey(h => h.CustomerId).IsRequired(required: false);
    }
}
