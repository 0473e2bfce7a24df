/*
 * Holds a merchant's gift card: its number, its starting and current balance, its status and
 * expiry, the issuing employee, and its ledger rows. InitialBalance is fixed at issue.
 * CurrentBalance, Status, ExpiresAt and LastUsedAt stay mutable.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.GiftCards;

public class GiftCard
{
    public required GiftCardId Id { get; init; }
    public required MerchantId MerchantId { get; init; }

    /// <summary>
    /// The full card number. Treated as a token; never logged, never
    /// included in clear-text receipts.
    /// </summary>
    public required string Number { get; init; }

    public string? Last4 { get; init; }

    public required Money InitialBalance { get; init; }
    /// <summary>
    /// Unlike InitialBalance, this is not required at construction, so issuing code has to assign
    /// it. Each ledger row's BalanceAfter records the same figure as of that entry.
    /// </summary>
    public Money CurrentBalance { get; set; }

    public GiftCardStatus Status { get; set; } = GiftCardStatus.Active;

    public required EmployeeId IssuedByEmployeeId { get; init; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }

    public required DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Merchant Merchant { get; init; } = null!;
    public Employee IssuedBy { get; init; } = null!;
    public ICollection<GiftCardLedger> Ledger { get; init; } = [];
}
