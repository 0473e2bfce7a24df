/*
 * Describes one merchant tax rate as a whole number of basis points, with its jurisdiction,
 * compound flag and effective window. TaxClassRate rows attach it to tax classes, and sale tax
 * rows copy its id, name and rate into snapshot fields.
 */
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Tax;

public class TaxRate
{
    public required TaxRateId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required string Name { get; set; }
    /// <summary>
    /// One basis point is a hundredth of a percent, so 825 means 8.25% and 10000 means 100%.
    /// </summary>
    public required int RateBasisPoints { get; set; }
    public required string Jurisdiction { get; set; }
    public string? JurisdictionCode { get; set; }
    public bool IsCompound { get; set; }
    public DateTimeOffset EffectiveFrom { get; set; }
    public DateTimeOffset? EffectiveUntil { get; set; }
    public string? BooksOnlineTaxRateId { get; set; }   // filled after a completed tax-rate round trip (doc 5D.7)

    // 'updated_at' is the column catalog pull decisions key off (doc 3G).
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    // Navigation
    public Merchant Merchant { get; init; } = null!;
    public ICollection<TaxClassRate> TaxClassRates { get; init; } = [];
}
