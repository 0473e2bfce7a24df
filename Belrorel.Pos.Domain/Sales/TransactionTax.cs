/*
 * Records one cart-level tax on a sale, with copies of the rate's id, name and basis points.
 * Unlike TransactionLineTax it keeps no compound flag.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sales;

public class TransactionTax
{
    public required TransactionTaxId Id { get; init; }
    public required TransactionId TransactionId { get; init; }
    public required TaxRateId TaxRateIdSnapshot { get; init; }
    public required string TaxNameSnapshot { get; init; }
    public required int RateBasisPointsSnapshot { get; init; }
    public required Money TaxAmount { get; init; }

    // Navigation
    public Transaction Transaction { get; init; } = null!;
}
