/*
 * Describes one registered device at a merchant location. Identity, ownership, device ID, platform
 * and activation time are init-only, while name, number, status, reader link, hardware JSON and
 * last-seen time can change after activation.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Identity;

public class Terminal
{
    public required TerminalId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required LocationId LocationId { get; init; }

    public required string Name { get; set; }
    /// <summary>
    /// Optional: null means no number has been assigned to this terminal.
    /// </summary>
    public int? Number { get; set; }

    /// <summary>
    /// Stable identifier reported by the device (Android ID on Android,
    /// IDV on iPadOS). Used to prevent one activation code being shared
    /// across multiple devices.
    /// </summary>
    public required string DeviceId { get; init; }
    public required string Platform { get; init; } // "Android" | "iOS"
    public string? HardwareConfigJson { get; set; }

    /// <summary>
    /// Kept as free text, so the type accepts values outside the three listed.
    /// </summary>
    public string Status { get; set; } = "Active"; // Active | Inactive | Lost

    public string? StripeReaderId { get; set; }

    public DateTimeOffset? LastSeenAt { get; set; }

    public required DateTimeOffset ActivatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Merchant Merchant { get; init; } = null!;
    public Location Location { get; init; } = null!;
}
