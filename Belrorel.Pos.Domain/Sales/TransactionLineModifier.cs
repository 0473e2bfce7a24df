/*
 * Records one modifier chosen on a sale line. It copies the modifier's name and signed price
 * change so the line keeps rendering if the modifier is renamed or repriced.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sales;

public class TransactionLineModifier
{
    public required TransactionLineModifierId Id { get; init; }
    public required TransactionLineItemId LineItemId { get; init; }

    /// <summary>ON RESTRICT — Modifiers are never hard-deleted (doc 5F.8b), so a needed resolver-category snapshot (doc 5B.13 §6 step 5) likewise resolves through this link.</summary>
    public required ModifierId ModifierId { get; init; }

    /// <summary>
    /// A copy taken at ring-up, so a later rename of the modifier leaves this row unchanged.
    /// </summary>
    public required string ModifierNameSnapshot { get; init; }

    /// <summary>Signed; summed into unit_price at ring-up.</summary>
    public required Money PriceAdjustmentSnapshot { get; init; }

    // Navigation
    public TransactionLineItem LineItem { get; init; } = null!;
}
