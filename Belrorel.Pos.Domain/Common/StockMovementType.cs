/*
 * Reasons a stock level changes, numbered from 1.
 */
namespace Belrorel.Pos.Domain.Common;

public enum StockMovementType
{
    Sale = 1,
    Refund = 2,
    Adjustment = 3,
    Receipt = 4,
    Transfer = 5,
    Count = 6,
}
