/*
 * Maps store-credit accounts to their own table, keyed by customer. A Version token guards balance
 * writes, and foreign keys link each account to its customer and merchant without navigations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Infrastructure.ServerTill;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="StoreCreditAccount"/>: one row per customer, keyed by <c>CustomerId</c>, with
/// <c>Version</c> as a concurrency token so concurrent balance updates conflict instead of overwriting each other.
/// </summary>
public sealed class StoreCreditAccountConfiguration : IEntityTypeConfiguration<StoreCreditAccount>
{
    public void Configure(EntityTypeBuilder<StoreCreditAccount> builder)
    {
        builder.ToTable("StoreCreditAccounts");
        // Keyed by CustomerId, so a customer has at most one account row, and a second insert for
        // the same customer fails.
        builder.HasKey(a => a.CustomerId);

        // EF puts the loaded Version in each UPDATE's WHERE clause. If another save changed it
        // first, no row matches and SaveChanges throws DbUpdateConcurrencyException.
        builder.Property(a => a.Version).IsConcurrencyToken();

        // CustomerId is both the primary key and the foreign key, so an account can exist only for
        // a stored Customer.
        builder.HasOne<Customer>().WithMany().HasForeignKey(a => a.CustomerId);
        builder.HasOne<Merchant>().WithMany().HasForeignKey(a => a.MerchantId);
    }
}
