/*
 * Names the held tender. Zero matches neither kind, so an unset value is distinguishable.
 */
namespace Belrorel.Pos.Infrastructure.ServerTill;

/// <summary>
/// Which thing a tender hold is holding — a gift card or a store credit. Pinned to explicit
/// integers.
/// </summary>
public enum TenderHoldKind
{
    GiftCard = 1,
    StoreCredit = 2,
}
