/*
 * Kinds of store credit entry. The numbering differs from GiftCardLedgerEntryType: Refund is 5
 * here and 4 there.
 */
namespace Belrorel.Pos.Domain.Common;

public enum StoreCreditLedgerEntryType
{
    Issuance = 1,
    Redemption = 2,
    Adjustment = 3,
    Expiration = 4,
    Refund = 5,
}
