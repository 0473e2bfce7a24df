/*
 * Adds a gift-card id column to refund tenders that the RefundPayment class does not declare. The
 * column is backed by an optional foreign key to GiftCard.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Refunds;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="RefundPayment"/>.
///
/// Wires a nullable gift-card id as a shadow column with an optional foreign key to the <c>GiftCard</c> table.
/// Nullable: cash and card refund tenders carry no gift card.
/// </summary>
public sealed class RefundPaymentConfiguration : IEntityTypeConfiguration<RefundPayment>
{
    /// <summary>Shadow property for the GiftCard FK on refund tenders.</summary>
    public const string GiftCardId = "GiftCardId";

    public void Configure(EntityTypeBuilder<RefundPayment> builder)
    {
        // The CLR type, nullable GiftCardId, fixes the column's type and lets it hold NULL.
        builder.Property<Belrorel.Pos.Primitives.Ids.GiftCardId?>(GiftCardId);

        // The foreign key is named by the shadow property's string, because the class has no such
        // member. With IsRequired(false), a NULL id skips the check, while a non-NULL id must
        // match an existing gift card.
        builder.HasOne<Domain.GiftCards.GiftCard>()
            .WithMany()
            .HasForeignKey(GiftCardId)
            .IsRequired(false);
    }
}
