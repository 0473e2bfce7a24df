/*
 * Maps gift cards and their ledger. Card numbers are bounded and unique within a merchant, and
 * UpdatedAt detects concurrent writes. Ledger rows carry a composite index for reading one card's
 * history in time order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.GiftCards;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="GiftCard"/>.
///
/// Unique <c>(MerchantId, Number)</c>; <c>Number</c> and <c>Last4</c> are bounded. <c>UpdatedAt</c> is a concurrency
/// token, so an update against a stale row is rejected.
/// </summary>
public sealed class GiftCardConfiguration : IEntityTypeConfiguration<GiftCard>
{
    /// <summary>
    /// A conflict is caught only if the competing save changed UpdatedAt. When the WHERE clause
    /// matches no row, SaveChanges throws DbUpdateConcurrencyException and the caller must reload
    /// before retrying.
    /// </summary>
    public void Configure(EntityTypeBuilder<GiftCard> builder)
    {
        builder.Property(c => c.Number).HasMaxLength(64);
        builder.Property(c => c.Last4).HasMaxLength(4);
        // Example: two cards numbered "1234" are accepted under different merchants, but a second
        // "1234" under the same merchant fails the insert.
        builder.HasIndex(c => new { c.MerchantId, c.Number }).IsUnique();
        // EF appends `WHERE UpdatedAt = @old` to each UPDATE, so a concurrent change surfaces as a conflict.
        builder.Property(c => c.UpdatedAt).IsConcurrencyToken();
        builder.HasOne(c => c.IssuedBy).WithMany().HasForeignKey(c => c.IssuedByEmployeeId);
    }
}

/// <summary>
/// EF mapping for <see cref="GiftCardLedger"/>: ledger history is read per card in recording order.
/// </summary>
public sealed class GiftCardLedgerConfiguration : IEntityTypeConfiguration<GiftCardLedger>
{
    public void Configure(EntityTypeBuilder<GiftCardLedger> builder)
    {
        // GiftCardId comes first, so a per-card filter can use the index. RecordedAt second keeps
        // that card's rows sorted by time within it.
        builder.HasIndex(l => new { l.GiftCardId, l.RecordedAt });
    }
}
