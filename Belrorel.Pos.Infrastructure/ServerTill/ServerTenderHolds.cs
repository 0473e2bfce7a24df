/*
 * Models server-only till state: tender holds that reserve gift-card or store-credit amounts,
 * per-customer store-credit balances and employee time punches. A TenderHold's lifecycle is
 * carried by nullable timestamps, not a status field, and IsActiveAt works out the state from them
 * against the instant it is given. The expiry check is strict, so a hold expiring at 12:00:00 is
 * already inactive when asked at exactly 12:00:00. StoreCreditAccount and TimePunch are plain
 * records with no logic of their own.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Infrastructure.ServerTill;

/// <summary>
/// A tender the till is holding for a sale that hasn't been completed yet,
/// such as an amount reserved on a gift card or a store-credit refund.
/// A hold is active until it is released, consumed or expires.
/// </summary>
public class TenderHold
{
    public required TenderHoldId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required TerminalId TerminalId { get; init; }
    public required EmployeeId EmployeeId { get; init; }

    /// <summary>
    /// Both target ids below are nullable, so which one is set follows Kind, not the type system.
    /// </summary>
    public required TenderHoldKind Kind { get; init; }

    /// <summary>The card, for gift-card holds.</summary>
    public GiftCardId? GiftCardId { get; init; }

    /// <summary>The account, for store-credit holds.</summary>
    public CustomerId? CustomerId { get; init; }

    /// <summary>The amount held, in minor units.</summary>
    public required long AmountMinor { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>When the hold lapses on its own.</summary>
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Explicitly released without a transaction. Null while
    /// not released.</summary>
    public DateTimeOffset? ReleasedAt { get; set; }

    /// <summary>Set when a transaction claims this hold, together with the
    /// consuming transaction and payment ids.</summary>
    public DateTimeOffset? ConsumedAt { get; set; }
    /// <summary>
    /// ConsumedByTransactionId and ConsumedByPaymentId can be set apart from ConsumedAt, so the
    /// code that claims a hold must keep all three consistent. IsActiveAt looks only at ConsumedAt.
    /// </summary>
    public TransactionId? ConsumedByTransactionId { get; set; }
    public TransactionPaymentId? ConsumedByPaymentId { get; set; }

    /// <summary>Still blocking availability: neither released nor claimed,
    /// and not yet expired.</summary>
    public bool IsActiveAt(DateTimeOffset now) =>
        ReleasedAt is null && ConsumedAt is null && ExpiresAt > now;
}

/// <summary>One customer's store credit balance within a merchant.</summary>
public class StoreCreditAccount
{
    public required CustomerId CustomerId { get; init; }
    public required MerchantId MerchantId { get; init; }

    /// <summary>
    /// Balance in minor units. It has no required modifier, so a new account starts at 0.
    /// </summary>
    public long BalanceMinor { get; set; }

    public long Version { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>One clock-in / clock-out record of an employee, made at a
/// till. OccurredAt (the punched instant) is kept separate from RecordedAt
/// (when the server recorded it).</summary>
public class TimePunch
{
    public required TimePunchId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required LocationId LocationId { get; init; }
    public TerminalId? TerminalId { get; init; }
    public required EmployeeId EmployeeId { get; init; }

    public required TimePunchType Type { get; set; }

    /// <summary>The instant the punch describes.</summary>
    public required DateTimeOffset OccurredAt { get; set; }

    /// <summary>When the server recorded the punch.</summary>
    public required DateTimeOffset RecordedAt { get; init; }

    /// <summary>
    /// Source is fixed at creation, like RecordedAt. Type and OccurredAt stay settable, for the
    /// later edits that EditedAt records.
    /// </summary>
    public required string Source { get; init; }
    /// <summary>Optional note. Null when none was given.</summary>
    public string? Note { get; set; }

    /// <summary>Edit metadata — when the punch was edited and by which
    /// Belrorel account. Null for a never-edited punch.</summary>
    public DateTimeOffset? EditedAt { get; set; }
    public string? EditedByBelrorelAccountId { get; set; }

    /// <summary>When the punch was deleted. Null for a live punch.</summary>
    public DateTimeOffset? DeletedAt { get; set; }
}
