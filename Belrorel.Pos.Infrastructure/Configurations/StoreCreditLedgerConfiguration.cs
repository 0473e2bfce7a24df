/*
 * Indexes store-credit ledger rows by customer, then by recording time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Customers;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for the store-credit tender's <see cref="StoreCreditLedger"/>. Append-only (like the gift-card ledger):
/// the balance is the sum of deltas, and history is read per customer in recording order.
/// </summary>
public sealed class StoreCreditLedgerConfiguration : IEntityTypeConfiguration<StoreCreditLedger>
{
    public void Configure(EntityTypeBuilder<StoreCreditLedger> builder)
    {
        // A query such as "customer C ordered by RecordedAt" reads one contiguous stretch of this
        // index instead of sorting all rows.
        builder.HasIndex(l => new { l.CustomerId, l.RecordedAt });
    }
}
