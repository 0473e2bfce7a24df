/*
 * Describes one store of a merchant, with contact details, postal address, country, time zone and
 * logo, plus the terminals that belong to it.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Identity;

public class Location
{
    public required LocationId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required string Name { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? City { get; set; }
    public string? Region { get; set; }
    public string? PostalCode { get; set; }
    /// <summary>
    /// Defaults to "US" when not set.
    /// </summary>
    public string CountryCode { get; set; } = "US";
    /// <summary>
    /// Defaults to the IANA time zone id America/New_York, so a location created without a time
    /// zone gets that value.
    /// </summary>
    public string TimeZone { get; set; } = "America/New_York";
    public string? LogoUrl { get; set; }

    // 'updated_at' is the column catalog pull decisions key off (doc 3G).
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    // Navigation
    public Merchant Merchant { get; init; } = null!;
    public ICollection<Terminal> Terminals { get; init; } = [];
}
