/*
 * Immutable records for gift card balances, tender holds and store credit, each amount a long
 * count of minor units paired with a currency string.
 */
namespace Belrorel.Pos.Client.Windows.Sync;

public sealed record GiftCardBalance(
    string  GiftCardId,
    string  Last4,
    string  Status,
    long    BalanceMinor,
    long    AvailableMinor,
    string  Currency);

/// <summary>
/// GiftCardId, Last4 and CustomerId may be null, so callers check them first.
/// </summary>
public sealed record TenderHold(
    string   HoldId,
    string   Kind,
    string?  GiftCardId,
    string?  Last4,
    string?  CustomerId,
    long     AmountMinor,
    long     BalanceMinor,
    long     AvailableAfterMinor,
    string   Currency,
    DateTimeOffset ExpiresAt);

public sealed record StoreCreditBalance(
    string CustomerId,
    long   BalanceMinor,
    long   AvailableMinor,
    string Currency);
