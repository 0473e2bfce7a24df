/*
 * Describes one cart line as an immutable record; required members must be set when it is created,
 * and any change is made by copying it with a with-expression.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

// One line on a cashier's cart before the sale is completed.
public sealed record SaleCartLine
{
    public required TransactionLineItemId Id { get; init; }

    public required ProductId ProductId { get; init; }

    public required ProductVariantId VariantId { get; init; }

    // The position this line has in its transaction.
    public required int Position { get; init; }

    // Captured when the line is added, so later catalog changes don't alter the line.
    public required string ProductNameSnapshot { get; init; }

    public required string VariantSkuSnapshot { get; init; }

    /// <summary>
    /// Unlike the name and SKU snapshots, this one is optional, so a line can carry no tax class.
    /// </summary>
    public TaxClassId? TaxClassIdSnapshot { get; init; }

    public required int Quantity { get; init; }

    public required Money UnitPrice { get; init; }

    /// <summary>
    /// Held as its own value next to Quantity and UnitPrice; this record neither computes nor
    /// checks it.
    /// </summary>
    public required Money LineSubtotal { get; init; }

    /// <summary>
    /// Null means the line carries no discount.
    /// </summary>
    public SaleDiscount? Discount { get; init; }

    /// <summary>
    /// Null means the line's price has not been overridden.
    /// </summary>
    public SalePriceOverride? PriceOverride { get; init; }

    public bool IsOpenPrice { get; init; }

    public bool IsGiftCard { get; init; }

    public SaleLineRename? Rename { get; init; }

    public string? GiftCardCode { get; init; }
}
