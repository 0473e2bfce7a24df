/*
 * Records one product line of a sale. It copies the product name, SKU and tax class so the line
 * renders the same after the catalog changes. Modifiers, line discounts and line taxes attach by
 * LineItemId. LineSubtotal, LineDiscountTotal, LineTaxTotal and LineTotal hold the money figures
 * for the line. Every field is init-only, so a recorded line is never edited.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sales;

public class TransactionLineItem
{
    public required TransactionLineItemId Id { get; init; }
    public required TransactionId TransactionId { get; init; }

    /// <summary>ON RESTRICT — Products are never hard-deleted, only deactivated (doc 5F.8b).</summary>
    public required ProductId ProductId { get; init; }

    /// <summary>ON RESTRICT.</summary>
    public required ProductVariantId VariantId { get; init; }

    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int Position { get; init; }

    /// <summary>Snapshots — the receipt and the transaction must stay renderable after the product/tax rate changes or is removed (doc 5F.3).</summary>
    public required string ProductNameSnapshot { get; init; }

    public required string VariantSkuSnapshot { get; init; }

    /// <summary>ON DELETE SET NULL — also the tax resolver's category input (doc 5B.13 §6 step 3), since the deleted-tax fallback never applies to a fresh ring-up (doc 5F.10n).</summary>
    public TaxClassId? TaxClassIdSnapshot { get; init; }

    public required int Quantity { get; init; }

    /// <summary>Store-currency.</summary>
    public required Money UnitPrice { get; init; }

    /// <summary>(unit_price + SUM(modifiers.price_adjustment_snapshot)) x quantity.</summary>
    public required Money LineSubtotal { get; init; }

    /// <summary>
    /// Worked subtotal: unit price 3.00 with modifiers +0.50 and -0.25 at quantity 2 gives (3.00 +
    /// 0.25) x 2 = 6.50.
    /// </summary>
    public required Money LineDiscountTotal { get; init; }
    public required Money LineTaxTotal { get; init; }
    public required Money LineTotal { get; init; }
    public string? Note { get; init; }

    // Navigation
    public Transaction Transaction { get; init; } = null!;
    public ICollection<TransactionLineModifier> Modifiers { get; init; } = [];
    public ICollection<TransactionLineDiscount> Discounts { get; init; } = [];
    public ICollection<TransactionLineTax> Taxes { get; init; } = [];
}
