/*
 * A discount is either a percentage or a fixed money amount.
 */
namespace Belrorel.Pos.Domain.Common;

public enum DiscountType
{
    Percentage = 1,
    FixedAmount = 2,
}
