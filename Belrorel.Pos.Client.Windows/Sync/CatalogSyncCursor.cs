/*
 * Holds one sync position per merchant: a sequence number and the time it last changed. It is
 * mapped with EF Core to its own table, keyed by the merchant id, so each merchant has at most one
 * row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sync;

public class CatalogSyncCursor
{
    public required MerchantId MerchantId { get; init; }

    public required long Sequence { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }
}

public sealed class CatalogSyncCursorConfiguration : IEntityTypeConfiguration<CatalogSyncCursor>
{
    public void Configure(EntityTypeBuilder<CatalogSyncCursor> builder)
    {
        builder.ToTable("CatalogSyncCursor");

        builder.HasKey(e => e.MerchantId);
    }
}
