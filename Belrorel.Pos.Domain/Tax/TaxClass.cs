/*
 * Describes a named, merchant-owned group of tax rates. The rates it applies come through
 * TaxClassRate join rows in TaxClassRates. Id, MerchantId and CreatedAt are fixed at construction;
 * Name, IsDefault and UpdatedAt can change.
 */
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Tax;

public class TaxClass
{
    public required TaxClassId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required string Name { get; set; }
    public bool IsDefault { get; set; }

    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; } // bumped by ProductCatalogChanged

    // Navigation
    public Merchant Merchant { get; init; } = null!;
    public ICollection<TaxClassRate> TaxClassRates { get; init; } = [];
}
