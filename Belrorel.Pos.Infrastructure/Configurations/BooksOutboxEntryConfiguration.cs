/*
 * Maps outbox rows that queue one notification for each sale or refund, with indexes that limit
 * duplicates and serve the poller's scan. Each row points at its transaction, its optional refund
 * and its merchant, all with Restrict delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Books;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// Store table <c>BooksOutbox</c>.
/// </summary>
public class BooksOutboxEntryConfiguration : IEntityTypeConfiguration<BooksOutboxEntry>
{
    public void Configure(EntityTypeBuilder<BooksOutboxEntry> builder)
    {
        builder.ToTable("BooksOutbox");
        builder.HasKey(e => e.Id);

        // Stored as the enum's integer, so renumbering Status members would change the meaning of
        // existing rows.
        builder.Property(e => e.Status)
            .HasConversion<int>();

        builder.Property(e => e.LastError)
            .HasMaxLength(2000);

        // A sale and a refund of that sale carry the same TransactionId and
        // are separate notifications, so the key must tell them apart.
        builder.HasIndex(e => e.TransactionId)
            .HasFilter("\"RefundId\" IS NULL")
            .IsUnique();

        // Together with the filtered TransactionId index, this allows at most one sale row per
        // transaction and at most one row per refund, while one transaction may still have many
        // refund rows.
        builder.HasIndex(e => e.RefundId)
            .HasFilter("\"RefundId\" IS NOT NULL")
            .IsUnique();

        // The poller scans for pending entries whose cool-off has elapsed.
        builder.HasIndex(e => new { e.Status, e.NextAttemptAt });

        builder.HasOne<Transaction>(e => e.Transaction)
            .WithMany()
            .HasForeignKey(e => e.TransactionId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<Refund>(e => e.Refund)
            .WithMany()
            .HasForeignKey(e => e.RefundId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<Merchant>(e => e.Merchant)
            .WithMany()
            .HasForeignKey(e => e.MerchantId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
