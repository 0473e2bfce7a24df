/*
 * The product, variant, staff and store records a catalog change can carry, in the same shape as
 * the reference-data snapshots beside them: string ids, money in minor units with its currency
 * code, and the time the server last changed the row.
 */
namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// Product replicated to terminals. An open-price product has IsOpenPrice set and its optional
/// bounds in minor units.
/// </summary>
public sealed record ProductSnapshot
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    public required string Sku { get; init; }

    public required long BasePriceMinor { get; init; }

    public required string Currency { get; init; }

    /// <summary>The ProductType name: Physical, Service, Digital or Bundle.</summary>
    public required string Type { get; init; }

    public bool TrackInventory { get; init; }

    public required bool IsActive { get; init; }

    public string? TaxClassId { get; init; }

    public string? CategoryId { get; init; }

    public bool IsOpenPrice { get; init; }

    public long? OpenPriceMinMinor { get; init; }

    public long? OpenPriceMaxMinor { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// One sellable variant of a product; a null price override sells at the product's base price.
/// </summary>
public sealed record ProductVariantSnapshot
{
    public required string Id { get; init; }

    public required string ProductId { get; init; }

    public required string Sku { get; init; }

    public long? PriceOverrideMinor { get; init; }

    public required string Currency { get; init; }

    public string? OptionValuesJson { get; init; }

    public required bool IsActive { get; init; }

    public int Position { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// Staff member replicated to terminals, with the PIN hash and salt the till checks offline.
/// </summary>
public sealed record EmployeeSnapshot
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>The EmployeeRole name.</summary>
    public required string Role { get; init; }

    public required bool IsActive { get; init; }

    public required string PinHash { get; init; }

    public required string PinSalt { get; init; }

    public long? RefundLimitMinorUnits { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// The store settings of the terminal's merchant and location, as printed on receipts.
/// </summary>
public sealed record StoreSnapshot
{
    public required string MerchantId { get; init; }

    public required string MerchantName { get; init; }

    public required string Currency { get; init; }

    public required string LocationId { get; init; }

    public required string LocationName { get; init; }

    public string? Phone { get; init; }

    public string? Email { get; init; }

    public string? AddressLine1 { get; init; }

    public string? AddressLine2 { get; init; }

    public string? City { get; init; }

    public string? Region { get; init; }

    public string? PostalCode { get; init; }

    public required string CountryCode { get; init; }

    public required string TimeZone { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }
}
