/*
 * Defines server-only identity records: a hashed credential per terminal, the merchant's plan
 * link, and a notice row for each erased account. Revocation, lapse and erasure are stored as
 * nullable or required timestamps, and the types make no checks of their own.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Infrastructure.ServerIdentity;

/// <summary>
/// Server-only credential for one terminal, separate from employee
/// sessions. Never synced back down to tills.
/// </summary>
public class TerminalCredential
{
    public required TerminalCredentialId Id { get; init; }
    public required TerminalId TerminalId { get; init; }
    public required MerchantId MerchantId { get; init; }

    /// <summary>
    /// Hash of the raw token; the raw token itself is not persisted.
    /// </summary>
    public required string TokenHash { get; init; }

    public string? ActivatedByBelrorelAccountId { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// RevokedAt stays null until the credential is revoked, and LastUsedAt stays null until a use
    /// is recorded.
    /// </summary>
    public DateTimeOffset? RevokedAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
}

/// <summary>
/// The merchant's plan link — server-only and not tenant-synced.
/// </summary>
public class MerchantSubscription
{
    public required MerchantId MerchantId { get; init; }
    /// <summary>Null = linked and in effect; set = the plan has lapsed.</summary>
    public DateTimeOffset? LapsedAt { get; set; }
    /// <summary>The plan the link names.</summary>
    public string? PlanId { get; set; }
    /// <summary>
    /// UpdatedAt is not required, so a new row holds default(DateTimeOffset) until it is set.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// The durable record that a Belrorel account was erased. Not
/// tenant-synced and kept after the account itself is gone.
/// `Id` is the notification's id, so a redelivered notification finds this
/// row rather than acting again.
/// </summary>
public class BelrorelAccountDeletionNotice
{
    public required Guid Id { get; init; }
    /// <summary>
    /// Unlike the string account ids on TerminalCredential and TimePunch, this account id is an
    /// int.
    /// </summary>
    public required int AccountId { get; init; }
    /// <summary>When the account was erased.</summary>
    public required DateTimeOffset ErasedAt { get; init; }
    /// <summary>When this server applied the erasure.</summary>
    public required DateTimeOffset ReceivedAt { get; init; }
    /// <summary>Merchants this server closed as part of it.</summary>
    public int MerchantsClosed { get; init; }
    /// <summary>Employee logins this server unlinked as part of it.</summary>
    public int EmployeesUnlinked { get; init; }
}
