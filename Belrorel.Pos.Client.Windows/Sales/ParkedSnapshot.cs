/*
 * Defines the JSON-friendly records that hold a parked cart. ParkedLine.From copies one
 * SaleCartLine into plain values and hands its discount, price override and rename to
 * ParkedDiscounts, ParkedPriceOverride and ParkedRename. Ids are kept as strings so the JSON holds
 * no typed ids, and they are parsed back on recall.
 */
using System.Collections.Generic;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// A FULLY self-contained parked-sale snapshot, stored as JSON.
///
/// Everything the cashier did in a sale — order discount, customer, lines, and per-line
/// discount / rename / manual price / open-price / gift-card — lives inside the cart, so
/// resuming a sale recalls the whole thing. Encoding lines by VARIANT ID means they re-resolve
/// from the local catalog on recall.
/// </summary>
public sealed record ParkedCart(
    IReadOnlyList<ParkedLine> Lines,
    ParkedDiscount OrderDiscount,
    string? CustomerId = null,
    PendingCardPayment? PendingCard = null,
    bool Training = false
);

/// <summary>
/// UnitPriceMinor is the unit price in minor units at parking time. GiftCardCode is set only for
/// gift-card lines, so other lines never carry a code.
/// </summary>
public sealed record ParkedLine(
    string VariantId,
    int Quantity,
    ParkedDiscount Discount,
    long? UnitPriceMinor = null,
    bool OpenPrice = false,
    ParkedPriceOverride? PriceOverride = null,
    string? GiftCardCode = null,
    ParkedRename? Rename = null
)
{
    /// <summary>Capture a live line's per-line state for parking.</summary>
    public static ParkedLine From(SaleCartLine line) =>
        new(
            VariantId: line.VariantId.ToString(),
            Quantity: line.Quantity,
            Discount: ParkedDiscounts.From(line.Discount),
            UnitPriceMinor: line.UnitPrice.MinorUnits,
            OpenPrice: line.IsOpenPrice,
            PriceOverride: ParkedPriceOverride.From(line.PriceOverride),
            GiftCardCode: line.IsGiftCard ? line.GiftCardCode : null,
            Rename: ParkedRename.From(line)
        );
}

public sealed record ParkedRename(
    string? Name,
    string OriginalName,
    string? ApprovedByEmployeeId
)
{
    /// <summary>Capture a live line's display rename for parking. Null if the line wasn't
    /// renamed — a line the cashier didn't rename must not come back falsely flagged.</summary>
    public static ParkedRename? From(SaleCartLine line)
    {
        var rename = line.Rename;
        if (rename is null)
            return null;
        // Name comes from the line's current ProductNameSnapshot, not from the rename object,
        // while OriginalName comes from the rename.
        return new ParkedRename(
            Name: line.ProductNameSnapshot,
            OriginalName: rename.OriginalName,
            ApprovedByEmployeeId: rename.ApprovedByEmployeeId?.ToString()
        );
    }

    /// <summary>
    /// Parses the stored string back into an EmployeeId. A null or malformed value yields null
    /// instead of throwing, so the rename still loads, just with no approver.
    /// </summary>
    public EmployeeId? Approver =>
        ApprovedByEmployeeId is not null && EmployeeId.TryParse(ApprovedByEmployeeId, out var id)
            ? id
            : null;
}
