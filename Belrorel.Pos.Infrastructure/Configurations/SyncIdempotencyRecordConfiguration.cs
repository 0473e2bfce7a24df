/*
 * Maps the sync replay cache: one row per key, required and bounded endpoint and hash columns, and
 * an index that serves the expiry sweep.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Sync;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="SyncIdempotencyRecord"/>: the sync push's replay/conflict cache.
///
/// <c>Endpoint</c> and <c>RequestHash</c> are bounded required columns. Rows expire, so the purge sweep queries by
/// <c>ExpiresAt</c>, which is indexed.
/// </summary>
public sealed class SyncIdempotencyRecordConfiguration : IEntityTypeConfiguration<SyncIdempotencyRecord>
{
    public void Configure(EntityTypeBuilder<SyncIdempotencyRecord> builder)
    {
        // Because Key is the primary key, storing the same key twice fails as a duplicate insert
        // instead of adding a second row.
        builder.HasKey(r => r.Key);

        builder.Property(r => r.Endpoint).HasMaxLength(512).IsRequired();
        builder.Property(r => r.RequestHash).HasMaxLength(64).IsRequired();

        // Lets a query such as "ExpiresAt < now" use the index for range reads instead of scanning
        // the whole table.
        builder.HasIndex(r => r.ExpiresAt);
    }
}
