/*
 * Records one returned product line of a refund. It keeps copies of the name and SKU plus its own
 * quantity, price and tax figures, so it stands on its own when there is no receipt line to point
 * at.
 */
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Refunds;

public class RefundLineItem
{
    public required RefundLineItemId Id { get; init; }
    public required RefundId RefundId { get; init; }

    /// <summary>
    /// Null for returns without a receipt; populated when the refund pulled this line off a receipt.
    /// ON DELETE SET NULL with a CHECK because refund_line_items is a compensating obligation (doc 5C.4) —
    /// erasure redacts the link rather than deleting the obligation (doc 5C.10).
    /// </summary>
    public TransactionLineItemId? OriginalLineItemId { get; init; }

    /// <summary>
    /// Required even when OriginalLineItemId is null, so a no-receipt return still names the
    /// product and variant that came back.
    /// </summary>
    public required ProductId ProductId { get; init; }
    public required ProductVariantId VariantId { get; init; }
    public required string ProductNameSnapshot { get; init; }
    public required string VariantSkuSnapshot { get; init; }
    public required int Quantity { get; init; }
    public required Money UnitPrice { get; init; }
    public required Money LineSubtotal { get; init; }
    public required Money LineTaxTotal { get; init; }
    public required Money LineTotal { get; init; }
    /// <summary>
    /// Per-line flag, which can differ from line to line within one refund.
    /// </summary>
    public bool Restocked { get; init; }
    public string? Reason { get; init; }

    // Navigation
    public Refund Refund { get; init; } = null!;
    public TransactionLineItem? OriginalLineItem { get; init; }
}
