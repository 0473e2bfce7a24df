/*
 * Kinds of cash-drawer event, numbered from 1.
 */
namespace Belrorel.Pos.Domain.Common;

public enum CashEventType
{
    OpeningFloat = 1,
    PayIn = 2,
    PayOut = 3,
    Drop = 4,
    Closing = 5,
    NoSale = 6,
}
