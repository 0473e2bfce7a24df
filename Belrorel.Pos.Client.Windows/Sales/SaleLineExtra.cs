/*
 * Records the extras for a sale line that the core line item cannot hold: that it sold a gift
 * card, the price before a cashier's override, and the name before a rename, each with its reason
 * or approving employee. From picks the lines of a just-built sale that need such a row and ties
 * each one to the sale's id. LoadForAsync reads one transaction's rows back as a dictionary keyed
 * by line id. The EF Core configuration makes the line id the primary key and indexes the
 * transaction id for that lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Belrorel.Pos.Client.Windows.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Domain = Belrorel.Pos.Domain;

namespace Belrorel.Pos.Client.Windows.Sales
{
    /// <summary>
    /// Detail about one sale line that the core line scheme (<see cref="Domain.Sales.LineItem"/>) has no column for:
    /// that it is a gift card sold here, and what the line's price or name was before a cashier changed it. Additive
    /// on the same terms as <see cref="OpenPriceProduct"/>.
    ///
    /// One row per notable line of a transaction. <see cref="LoadForAsync"/> returns an empty set for a sale that has
    /// no such lines.
    /// </summary>
    public sealed class SaleLineExtra
    {
        /// <summary>The line carries a gift card number instead of a product.</summary>
        public const string GiftCardLineType = "GiftCard";

        /// <summary>
        /// This is the primary key, so each sale line has at most one extra row.
        /// </summary>
        public required TransactionLineItemId LineItemId { get; init; }

        /// <summary>
        /// This is indexed so that LoadForAsync can fetch all rows of one sale by it.
        /// </summary>
        public required TransactionId TransactionId { get; init; }

        /// <summary><see cref="GiftCardLineType"/> for a card sold at the till, otherwise null.</summary>
        public string? LineType { get; init; }

        /// <summary>The activated card's number, when <see cref="LineType"/> is a sale.</summary>
        public string? GiftCardCode { get; init; }

        /// <summary>
        /// What the line was priced at before the edit changed it, in minor units. Null when the line was not
        /// changed.
        /// </summary>
        public long? OriginalUnitPriceMinor { get; init; }

        /// <summary>Why the price was changed. Mirrors <see cref="SalePriceOverride.Reason"/>.</summary>
        public string? OverrideReason { get; init; }

        /// <summary>
        /// Copied from the price override's approver; it is null when the line has no override.
        /// </summary>
        public EmployeeId? OverrideApprovedByEmployeeId { get; init; }

        /// <summary>The name the line had before the cashier renamed it.</summary>
        public string? RenamedFromName { get; init; }

        /// <summary>
        /// Copied from the rename's approver; it is always null on a gift card line, even if that
        /// line was renamed.
        /// </summary>
        public EmployeeId? RenameApprovedByEmployeeId { get; init; }

        /// <summary>True for a gift card.</summary>
        public bool IsGiftCard => LineType == GiftCardLineType;

        /// <summary>The rows for a sale that was just built, before it is saved.</summary>
        public static List<SaleLineExtra> From(SaleBuilder builder, Domain.Sales.Transaction sale)
        {
            var rows = new List<SaleLineExtra>();
            foreach (var line in builder.Lines)
            {
                // A line with no gift card, price override or rename gets no row, so a plain sale
                // yields an empty list.
                if (!line.IsGiftCard && line.PriceOverride == null && line.Rename == null)
                {
                    continue;
                }
                // A gift card line keeps its card code and any price override details but never
                // the rename details. Other lines carry override and rename details, each null
                // when that edit is absent.
                rows.Add(new SaleLineExtra
                {
                    LineItemId = line.Id,
                    TransactionId = sale.Id,
                    LineType = line.IsGiftCard ? GiftCardLineType : null,
                    GiftCardCode = line.IsGiftCard ? line.GiftCardCode : null,
                    OriginalUnitPriceMinor = line.PriceOverride?.OriginalUnitPrice.MinorUnits,
                    OverrideReason = line.PriceOverride?.Reason,
                    OverrideApprovedByEmployeeId = line.PriceOverride?.ApprovedByEmployeeId,
                    RenamedFromName = line.IsGiftCard ? null : line.Rename?.OriginalName,
                    RenameApprovedByEmployeeId = line.IsGiftCard ? null : line.Rename?.ApprovedByEmployeeId,
                });
            }
            return rows;
        }

        /// <summary>Every row a sale has, keyed by the line it describes.</summary>
        public static async Task<IReadOnlyDictionary<TransactionLineItemId, SaleLineExtra>> LoadForAsync(
            ClientDbContext db, TransactionId transactionId, CancellationToken cancellationToken = default)
        {
            // The rows are read without change tracking, so edits to the returned objects are not
            // saved through this context.
            var rows = await db.SaleLineExtras.AsNoTracking()
                .Where(e => e.TransactionId == transactionId)
                .ToListAsync(cancellationToken);
            // LineItemId is the primary key, so ToDictionary meets no duplicate keys; a sale
            // without extras gives an empty dictionary.
            return rows.ToDictionary(e => e.LineItemId);
        }
    }

    public sealed class SaleLineExtraConfiguration : IEntityTypeConfiguration<SaleLineExtra>
    {
        public void Configure(EntityTypeBuilder<SaleLineExtra> builder)
        {
            builder.HasKey(e => e.LineItemId);
            builder.HasIndex(e => e.TransactionId);
            // These column caps give 16 characters for the line type, which fits GiftCardLineType,
            // 32 for a card code, and 200 each for the reason and the former name. The reason cap
            // matches SalePriceRules.MaxReasonLength.
            builder.Property(e => e.LineType).HasMaxLength(16);
            builder.Property(e => e.GiftCardCode).HasMaxLength(GiftCardCodes.MaxLength);
            builder.Property(e => e.OverrideReason).HasMaxLength(SalePriceRules.MaxReasonLength);
            builder.Property(e => e.RenamedFromName).HasMaxLength(SaleLineRename.MaxOriginalNameLength);
        }
    }
}
