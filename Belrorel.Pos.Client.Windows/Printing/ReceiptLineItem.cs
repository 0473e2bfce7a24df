/*
 * Carries one already-priced cart line for printing and does no arithmetic of its own.
 */
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>
/// A single cart line item as it appears on a printed sale receipt: the item's
/// name plus quantity, per-unit price, line total, an optional line discount
/// amount and an optional note.
/// </summary>
public sealed record ReceiptLineItem
{
    public required string Name { get; init; }

    /// <summary>
    /// Nothing here checks that Quantity is positive or that LineTotal matches UnitPrice times
    /// Quantity, so callers must supply consistent figures.
    /// </summary>
    public required int Quantity { get; init; }

    public required Money UnitPrice { get; init; }

    public required Money LineTotal { get; init; }

    /// <summary>
    /// Optional line discount amount; <see langword="null"/> when the line has no
    /// discount.
    /// </summary>
    public Money? Discount { get; init; }

    public string? Note { get; init; }
}
