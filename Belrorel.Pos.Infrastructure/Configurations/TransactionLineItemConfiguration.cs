/*
 * Extends the line-item table with columns the TransactionLineItem class does not declare: a
 * gift-card link, price-override details and a pre-rename name. Each is a shadow property read and
 * written by name through the constants here. The gift-card and approving-employee columns carry
 * optional foreign keys. A NULL value skips the check, while a set value must point at an existing
 * gift card or employee.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Application.Sales;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="TransactionLineItem"/>.
///
/// - A nullable gift-card id as a shadow column with an optional foreign key to the <c>GiftCard</c> table.
///   Nullable: merchandise lines carry no gift card.
/// - The price-override columns (original unit price, reason, approving employee) and the renamed-from name, all
///   optional shadow columns that stay NULL on a line without an override or rename.
/// - The approving employee is an optional foreign key to <c>Employee</c>, distinct from the operator who captured
///   the line.
/// </summary>
public sealed class TransactionLineItemConfiguration : IEntityTypeConfiguration<TransactionLineItem>
{
    /// <summary>Column name for the line's gift-card id.</summary>
    public const string GiftCardId = "GiftCardId";

    /// <summary>Column name for the original unit price before a price override.</summary>
    public const string OriginalUnitPriceMinor = "OriginalUnitPriceMinor";

    /// <summary>Column name for the price-override reason.</summary>
    public const string PriceOverrideReason = "PriceOverrideReason";

    /// <summary>Column name for the employee who approved the price override.</summary>
    public const string PriceOverrideApprovedByEmployeeId = "PriceOverrideApprovedByEmployeeId";

    /// <summary>Column name for the line's original name when it was renamed.</summary>
    public const string RenamedFromName = "RenamedFromName";

    /// <summary>Length cap on a renamed line's name.</summary>
    public const int RenamedNameMaxLength = 100;

    public void Configure(EntityTypeBuilder<TransactionLineItem> builder)
    {
        // Nullable GiftCardId type, so the column accepts NULL for lines that reference no card.
        builder.Property<Belrorel.Pos.Primitives.Ids.GiftCardId?>(GiftCardId);

        // Named by string because no CLR property exists. IsRequired(false) lets NULL through,
        // while any non-NULL id must match a gift card row.
        builder.HasOne<Domain.GiftCards.GiftCard>()
            .WithMany()
            .HasForeignKey(GiftCardId)
            .IsRequired(false);

        // Price-override and rename columns; all optional.
        builder.Property<long?>(OriginalUnitPriceMinor);
        // Both text columns are capped at 200 characters and stay NULL on lines with no override
        // or rename.
        builder.Property<string>(PriceOverrideReason)
            .HasMaxLength(200);
        // Nullable EmployeeId, so a line without an override keeps NULL and is not checked by the
        // foreign key below.
        builder.Property<Belrorel.Pos.Primitives.Ids.EmployeeId?>(PriceOverrideApprovedByEmployeeId);
        // Stores the name the line had before a rename, so both the old and the current name can
        // be read from the row.
        builder.Property<string>(RenamedFromName)
            .HasMaxLength(SaleLineRename.MaxOriginalNameLength);
        // Reuses the shadow column declared above as its key. Neither side has a navigation, so
        // this link exists only in the schema.
        builder.HasOne<Domain.Identity.Employee>()
            .WithMany()
            .HasForeignKey(PriceOverrideApprovedByEmployeeId)
            .IsRequired(false);
    }
}
