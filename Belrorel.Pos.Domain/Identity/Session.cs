/*
 * Records one issued bearer session that binds a merchant, a terminal and an employee, valid from
 * IssuedAt until ExpiresAt. Every field except RevokedAt is init-only, so setting RevokedAt is the
 * only change the class allows after creation.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Identity;

public class Session
{
    public required SessionId Id { get; init; }

    /// <summary>
    /// Opaque token presented by the terminal as Authorization: Bearer.
    /// Store hashed in any audit logs.
    /// </summary>
    public required string Token { get; init; }

    public required MerchantId MerchantId { get; init; }
    public required TerminalId TerminalId { get; init; }
    public required EmployeeId EmployeeId { get; init; }

    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset? RevokedAt { get; set; }

    public Employee Employee { get; init; } = null!;
    public Terminal Terminal { get; init; } = null!;
}
