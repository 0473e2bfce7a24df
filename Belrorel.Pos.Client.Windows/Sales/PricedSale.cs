/*
 * Turns a SaleBuilder's current sale into plain strings, flags and minor-unit amounts, then
 * replays that record into a builder and checks that the result agrees. From copies every line,
 * the order discount and the four totals. RestoreInto walks the recorded lines in order: gift-card
 * lines are added straight from their code and amount, and every other line is re-added through a
 * newly built Product and ProductVariant before its rename, price override and discount are
 * applied again. The order discount goes on last, and the final answer comes from Matches.
 * RestoreInto only adds, so the builder must already be empty.
 */
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// A sale exactly as last priced by the server, and everything needed to RE-ESTABLISH
/// that pricing on a <see cref="SaleBuilder"/> that has since been reset to nothing.
///
/// The lines stay on screen while pricing is unavailable, so flipping back to server pricing
/// has to replay the customer's own picks into the builder rather than pave over them with
/// totals the cashier did not choose.<para/>
///
/// This is that memory. Money and ids round-trip through their stored values, so
/// <see cref="RestoreInto"/> rebuilds the same sale and <see cref="Matches"/> proves it did - a
/// summary that disagrees with the bill the cashier has been looking at is worse than no
/// summary.
/// </summary>
public sealed record PricedSale(
    string Currency,
    IReadOnlyList<PricedLine> Lines,
    ParkedDiscount? OrderDiscount,
    long SubtotalMinor,
    long DiscountTotalMinor,
    long TaxTotalMinor,
    long TotalMinor)
{
    /// <summary>
    /// Capture a builder's CURRENT sale, price overrides, discounts and renames included.
    /// </summary>
    public static PricedSale From(SaleBuilder builder)
        => new(
            Currency: builder.Total.Currency.IsoCode,
            Lines: builder.Lines.Select(l => new PricedLine(
                    ProductId: l.ProductId.ToString(),
                    VariantId: l.VariantId.ToString(),
                    Name: l.ProductNameSnapshot,
                    Sku: l.VariantSkuSnapshot,
                    TaxClassId: l.TaxClassIdSnapshot?.ToString(),
                    Quantity: l.Quantity,
                    UnitPriceMinor: l.UnitPrice.MinorUnits,
                    Discount: ParkedDiscounts.From(l.Discount),
                    PriceOverride: ParkedPriceOverride.From(l.PriceOverride),
                    OpenPrice: l.IsOpenPrice,
                    GiftCardCode: l.IsGiftCard ? l.GiftCardCode : null,
                    // Ride along with the line, not beside it, so a replay shows the name the
                    // cashier saw.
                    Rename: ParkedRename.From(l)))
                .ToList(),
            OrderDiscount: ParkedDiscounts.From(builder.OrderDiscount),
            SubtotalMinor: builder.Subtotal.MinorUnits,
            DiscountTotalMinor: builder.DiscountTotal.MinorUnits,
            TaxTotalMinor: builder.TaxTotal.MinorUnits,
            TotalMinor: builder.Total.MinorUnits);

    /// <summary>
    /// Replay this sale into a builder that has just been reset. Returns false when something
    /// will not round-trip or the replayed totals differ from the recorded ones.
    ///
    /// <paramref name="merchantId"/> is stamped on the stand-in products the lines are
    /// re-added from.
    /// </summary>
    public bool RestoreInto(SaleBuilder builder, MerchantId merchantId)
    {
        // The try covers the whole replay, so a bad id, currency or tax class ends it with false;
        // lines added before the failure stay in the builder.
        try
        {
            // Parsed once and shared by every Money built below, so all replayed prices carry the
            // recorded currency.
            var currency = Belrorel.Pos.Primitives.Currency.FromIso(Currency);
            // One timestamp for every CreatedAt in this replay.
            var now = DateTimeOffset.UtcNow;
            // A null Lines list is treated as empty, matching the Lines?.Count ?? 0 check in
            // Matches.
            foreach (var line in Lines ?? [])
            {
                // A code is present only when From saw IsGiftCard, and such a line skips the
                // quantity, rename, override and discount replay below.
                if (line.GiftCardCode is { } code)
                {
                    // Gift cards have no product and no variant: the code and the amount are
                    // enough to add the line again.
                    builder.AddGiftCardLine(code, new Money(line.UnitPriceMinor, currency));
                    // Gift-card lines need none of the product and variant setup that follows.
                    continue;
                }

                // BasePrice is the recorded unit price, and AddLine below passes no custom unit
                // price. For a two-decimal currency, UnitPriceMinor 1250 gives a base price of
                // 12.50.
                var product = new Product
                {
                    Id = ProductId.Parse(line.ProductId),
                    MerchantId = merchantId,
                    // RENAMED: the product is registered under its original name; the rename
                    // below puts the cashier's name back on the line.
                    Name = line.Rename?.OriginalName ?? line.Name,
                    Sku = line.Sku,
                    BasePrice = new Money(line.UnitPriceMinor, currency),
                    Type = ProductType.Physical,
                    TaxClassId = line.TaxClassId is null
                        ? null
                        : TaxClassId.Parse(line.TaxClassId),
                    CreatedAt = now,
                };

                // The variant reuses the line's SKU and points at the product built above.
                var variant = new ProductVariant
                {
                    Id = ProductVariantId.Parse(line.VariantId),
                    ProductId = product.Id,
                    Sku = line.Sku,
                    CreatedAt = now,
                };

                // An open-price line is re-added as open-price.
                var restored = builder.AddLine(product, variant, line.Quantity,
                    unitPrice: null, isOpenPrice: line.OpenPrice);

                // The rename is replayed BEFORE the price override, under the approver that
                // granted it.
                var rename = line.Rename;
                // If the rename cannot be applied, the replay stops with false and keeps nothing
                // from this step.
                if (rename is not null &&
                    !builder.RenameLine(restored.Id, rename.Name, rename.Approver))
                {
                    return false;
                }

                // The override, when present, is reapplied after the rename.
                var priceOverride = line.PriceOverride;
                if (priceOverride is not null)
                {
                    // Passes the price the line came back with, restored.UnitPrice, together with
                    // the override converted back by To().
                    builder.SetUnitPrice(restored.Id, restored.UnitPrice, priceOverride.To());
                }

                if (line.Discount is not null)
                {
                    // To returning null means the stored discount cannot be rebuilt.
                    var lineDiscount = ParkedDiscounts.To(line.Discount);
                    if (lineDiscount is null)
                    {
                        // Returns false here because totals without this discount could not match
                        // the recorded ones.
                        return false;
                    }

                    builder.SetLineDiscount(restored.Id, lineDiscount);
                }
            }

            // Applied only after every line and line discount is in place.
            if (OrderDiscount is not null)
            {
                var orderDiscount = ParkedDiscounts.To(OrderDiscount);
                if (orderDiscount is null)
                {
                    // Same rule as for a line discount: a discount that cannot be rebuilt fails
                    // the whole replay.
                    return false;
                }

                builder.SetOrderDiscount(orderDiscount);
            }
        }
        catch (Exception ex) when (
            ex is FormatException or ArgumentException or InvalidOperationException)
        {
            // Only these three exception types become false; any other exception reaches the
            // caller.
            return false;
        }

        // A replay with no errors can still return false. If SubtotalMinor was recorded as 2500
        // and the builder now reports 2400, Matches returns false.
        return Matches(builder);
    }

    /// <summary>
    /// Did the replay reproduce the recorded sale? Compared on the currency, line count and
    /// totals rather than line by line, which is what a cashier actually sees on the bill.
    /// </summary>
    public bool Matches(SaleBuilder builder)
        => builder.Total.Currency.IsoCode == Currency
           && builder.Lines.Count == (Lines?.Count ?? 0)
           && builder.Subtotal.MinorUnits == SubtotalMinor
           && builder.DiscountTotal.MinorUnits == DiscountTotalMinor
           && builder.TaxTotal.MinorUnits == TaxTotalMinor
           && builder.Total.MinorUnits == TotalMinor;
}
