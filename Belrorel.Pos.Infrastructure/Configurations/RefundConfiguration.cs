/*
 * Adds two columns to the refund table that the Refund class does not declare. Code reads and
 * writes them by name through the constants here, using EF's shadow-property access.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Refunds;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="Refund"/>.
///
/// Wires the two denormalised shadow columns (ReasonCode and IsTrainingMode) kept outside the entity.
/// </summary>
public sealed class RefundConfiguration : IEntityTypeConfiguration<Refund>
{
    /// <summary>Shadow property for the denormalised ReasonCode column kept outside <see cref="Refunds.Refund"/>.</summary>
    public const string ReasonCode = "ReasonCode";

    /// <summary>Shadow property for the denormalised IsTrainingMode flag (the training-mode filter's source column).</summary>
    public const string IsTrainingMode = "IsTrainingMode";

    public void Configure(EntityTypeBuilder<Refund> builder)
    {
        // No IsRequired call, so this string shadow column accepts NULL. It holds at most 32
        // characters.
        builder.Property<string>(ReasonCode)
            .HasMaxLength(32);
        // A non-nullable bool, so a refund saved without setting this flag stores false.
        builder.Property<bool>(IsTrainingMode);
    }
}
