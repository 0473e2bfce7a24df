/*
 * Stores one postal address for a customer, typed by a free-text AddressType and optionally
 * flagged as the default. CountryCode falls back to US when it is not set.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Customers;

public class CustomerAddress
{
    public required CustomerAddressId Id { get; init; }
    public required CustomerId CustomerId { get; init; }

    /// <summary>
    /// Free text, so the type accepts values other than the three listed.
    /// </summary>
    public required string AddressType { get; set; } // "Billing" | "Shipping" | "Primary"

    public string? Recipient { get; set; }
    public required string Line1 { get; set; }
    public string? Line2 { get; set; }
    public required string City { get; set; }
    public required string Region { get; set; }
    public required string PostalCode { get; set; }
    public string CountryCode { get; set; } = "US";
    public bool IsDefault { get; set; }

    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Customer Customer { get; init; } = null!;
}
