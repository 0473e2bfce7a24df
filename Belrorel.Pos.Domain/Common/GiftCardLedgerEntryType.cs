/*
 * Kinds of gift card ledger entry. The sign of Amount is stored separately from this type.
 */
namespace Belrorel.Pos.Domain.Common;

public enum GiftCardLedgerEntryType
{
    Issuance = 1,
    Reload = 2,
    Redemption = 3,
    Refund = 4,
    Adjustment = 5,
    Expiration = 6,
}
