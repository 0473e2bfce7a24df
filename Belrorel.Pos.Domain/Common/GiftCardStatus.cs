/*
 * Lifecycle states of a gift card; GiftCard starts new cards as Active.
 */
namespace Belrorel.Pos.Domain.Common;

public enum GiftCardStatus
{
    Active = 1,
    Inactive = 2,
    Expired = 3,
    Redeemed = 4,
}
