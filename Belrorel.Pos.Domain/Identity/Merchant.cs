/*
 * Represents a merchant tenant. This is the root record that terminals, locations, employees,
 * catalog entries, customers and tax settings point back to through a MerchantId. DefaultCurrency
 * starts as Currency.Usd and TimeZone starts as the New York zone unless the caller sets them. The
 * child collections start empty, and the class itself holds no logic.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Identity;

public class Merchant
{
    public required MerchantId Id { get; init; }
    public required string Name { get; set; }

    /// <summary>
    /// Foreign reference to the merchant's tenant record in
    /// belrorel-account (POS SPEC §2.3).
    /// </summary>
    public string? BelrorelAccountId { get; set; }

    public Currency DefaultCurrency { get; set; } = Currency.Usd;

    /// <summary>
    /// IANA time zone ID, e.g. "America/New_York". Used for
    /// time-of-day reporting and shift boundary calculations.
    /// </summary>
    public string TimeZone { get; set; } = "America/New_York";

    /// <summary>
    /// Subscription lifecycle state. The authoritative Subscription row
    /// lives in belrorel-account; this is a local read model avoiding
    /// a call to account on every offline-tolerant POS operation.
    /// </summary>
    public string SubscriptionStatus { get; set; } = "Active"; // Active | Grace | Suspended | Cancelled

    public DateTimeOffset? SubscriptionGraceUntil { get; set; }

    public required DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// This is neither required nor defaulted, so until a caller assigns it, it holds
    /// default(DateTimeOffset) rather than a copy of CreatedAt.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }

    public ICollection<Location> Locations { get; init; } = [];
    public ICollection<Terminal> Terminals { get; init; } = [];
    public ICollection<Employee> Employees { get; init; } = [];
    public ICollection<Catalog.Product> Products { get; init; } = [];
    public ICollection<Catalog.Category> Categories { get; init; } = [];
    public ICollection<Customers.Customer> Customers { get; init; } = [];
    public ICollection<Tax.TaxRate> TaxRates { get; init; } = [];
    public ICollection<Tax.TaxClass> TaxClasses { get; init; } = [];
}
