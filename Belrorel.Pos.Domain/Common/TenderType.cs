/*
 * Payment methods a sale can be settled with, numbered from 1.
 */
namespace Belrorel.Pos.Domain.Common;

public enum TenderType
{
    Cash = 1,
    Card = 2,
    GiftCard = 3,
    StoreCredit = 4,
    Check = 5,
    Exchange = 6,
}
