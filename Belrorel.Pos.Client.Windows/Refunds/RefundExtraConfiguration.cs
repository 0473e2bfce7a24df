/*
 * Maps RefundExtra for Entity Framework Core, storing a short reason code for each refund.
 */
using Belrorel.Pos.Client.Windows.Refunds;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Belrorel.Pos.Client.Windows.Refunds;

/// <summary>EF mapping for the client-only ReasonCode.</summary>
public sealed class RefundExtraConfiguration : IEntityTypeConfiguration<RefundExtra>
{
    public void Configure(EntityTypeBuilder<RefundExtra> builder)
    {
        // RefundId is the key, so each refund has at most one extra row.
        builder.HasKey(e => e.RefundId);
        builder.Property(e => e.ReasonCode).HasMaxLength(32);
    }
}
