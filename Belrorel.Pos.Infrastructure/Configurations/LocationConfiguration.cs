/*
 * Adds receipt, tax-number, Stripe Terminal and rename-permission columns to Location as shadow
 * string properties. The length limits are public constants, so other code can check input against
 * the same values.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Infrastructure.Configurations;

public sealed class LocationConfiguration : IEntityTypeConfiguration<Location>
{
    public const string ReceiptHeader = "ReceiptHeader";
    public const string ReceiptFooter = "ReceiptFooter";
    public const string TaxNumber = "TaxNumber";

    public const int ReceiptHeaderMaxLength = 200;
    public const int ReceiptFooterMaxLength = 300;
    /// <summary>
    /// A line count has no column form, so Configure applies only the character limits.
    /// </summary>
    public const int ReceiptTextMaxLines = 4;
    public const int TaxNumberMaxLength = 40;

    public const string StripeTerminalLocationId = "StripeTerminalLocationId";
    public const int StripeIdMaxLength = 100;

    public const string CustomItemRenameRole = "CustomItemRenameRole";
    /// <summary>
    /// These are the values for CustomItemRenameRole; the longer one, owner_manager, has 13
    /// characters and fits the 20-character limit.
    /// </summary>
    public const string RenameOwnerManager = "owner_manager";
    public const string RenameEveryone = "everyone";
    public const int CustomItemRenameRoleMaxLength = 20;

    public void Configure(EntityTypeBuilder<Location> builder)
    {
        // On PostgreSQL each limit becomes a varchar(n) column, so longer text is rejected at
        // write time.
        builder.Property<string>(ReceiptHeader).HasMaxLength(ReceiptHeaderMaxLength);
        builder.Property<string>(ReceiptFooter).HasMaxLength(ReceiptFooterMaxLength);
        builder.Property<string>(TaxNumber).HasMaxLength(TaxNumberMaxLength);

        builder.Property<string>(StripeTerminalLocationId).HasMaxLength(StripeIdMaxLength);

        builder.Property<string>(CustomItemRenameRole).HasMaxLength(CustomItemRenameRoleMaxLength);
    }
}
