/*
 * Records one tax charged on a sale line. It copies the rate's id, name, basis points and compound
 * flag, so the line keeps its original tax after the TaxRate's settable fields are edited.
 * TaxAmount is the money charged.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sales;

public class TransactionLineTax
{
    public required TransactionLineTaxId Id { get; init; }
    public required TransactionLineItemId LineItemId { get; init; }
    public required TaxRateId TaxRateIdSnapshot { get; init; }
    public required string TaxNameSnapshot { get; init; }
    public required int RateBasisPointsSnapshot { get; init; }
    public bool IsCompoundSnapshot { get; init; }
    public required Money TaxAmount { get; init; }

    // Navigation
    public TransactionLineItem LineItem { get; init; } = null!;
}
