/*
 * Describes one staff member of a merchant: display name, role, a hashed PIN with its salt, an
 * optional refund limit and the login lockout state. The refund limit is in minor units, so a
 * 50.00 limit in a two-decimal currency is stored as 5000.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Identity;

public class Employee
{
    public required EmployeeId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required string DisplayName { get; set; }
    public string? Email { get; set; }

    /// <summary>Soft, nullable link into belrorel-account identity. Never written during OAuth callback.</summary>
    public string? BelrorelAccountUserId { get; set; }

    public required EmployeeRole Role { get; set; }

    /// <summary>PBKDF2-SHA256 (see PinHasher).</summary>
    public required string PinHash { get; set; }

    /// <summary>
    /// Stored separately from PinHash; both are needed to check a PIN.
    /// </summary>
    public required string PinSalt { get; set; }

    /// <summary>In minor units; null = no employee limit.</summary>
    public long? RefundLimitMinorUnits { get; set; }

    /// <summary>
    /// New employees start active unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Counts failed logins; LockedUntil holds the time a lockout ends and is null when no lockout
    /// has been recorded.
    /// </summary>
    public int FailedLoginAttempts { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }

    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; } // bumped by StaffChanged

    // Navigation
    public Merchant Merchant { get; init; } = null!;
}
