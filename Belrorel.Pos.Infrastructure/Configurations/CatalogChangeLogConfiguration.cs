/*
 * Maps the per-merchant catalog change log that devices read to sync catalog edits.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Sync;

namespace Belrorel.Pos.Infrastructure.Configurations
{
    /// <summary>
    /// Store table <c>CatalogChangeLog</c>.
    /// </summary>
    public sealed class CatalogChangeLogConfiguration : IEntityTypeConfiguration<CatalogChangeLog>
    {
        public void Configure(EntityTypeBuilder<CatalogChangeLog> builder)
        {
            builder.ToTable("CatalogChangeLog");

            builder.HasKey(e => e.Id);

            // EntityType and Operation are stored as integers, so existing enum members must keep
            // their numbers.
            builder.Property(e => e.EntityType)
                .HasConversion<int>();

            builder.Property(e => e.Operation)
                .HasConversion<int>();

            // Required and capped at 16, so every change row names the entity it touched.
            builder.Property(e => e.EntityId)
                .HasMaxLength(16)
                .IsRequired();

            // Pull cursor: a device sends the last sequence it applied and
            // reads forward. This index serves that range query for one
            // merchant; the unique constraint on (MerchantId, Sequence)
            // guarantees a cursor names exactly one position.
            builder.HasIndex(e => new { e.MerchantId, e.Sequence })
                .IsUnique()
                .HasDatabaseName("IX_CatalogChangeLog_MerchantCursor");
        }
    }
}
