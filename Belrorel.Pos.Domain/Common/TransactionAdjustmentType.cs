/*
 * Kinds of later change made to a transaction, numbered from 1.
 */
namespace Belrorel.Pos.Domain.Common;

public enum TransactionAdjustmentType
{
    Refund = 1,
    Void = 2,
    Tip = 3,
    Correction = 4,
}
