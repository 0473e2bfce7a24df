/*
 * Stores a merchant's customer profile: contact details, tax exemption, marketing consent, cached
 * lifetime totals and an external accounting ID, with addresses, tags and store credit entries
 * attached. Only the ID, merchant and creation time are fixed; the rest is mutable. The lifetime
 * figures are stored copies, so the code that records sales has to keep them in step with the
 * transaction history.
 */
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Customers;

public class Customer
{
    public required CustomerId Id { get; init; }
    public required MerchantId MerchantId { get; init; }

    /// <summary>
    /// Primary display name shown on POS, recent transactions, receipts.
    /// </summary>
    public required string DisplayName { get; set; }

    /// <summary>
    /// These name parts are optional. DisplayName is required separately and is not derived from
    /// them here.
    /// </summary>
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? CompanyName { get; set; }

    // --- Tax exemption (POS SPEC §3.2) ---

    /// <summary>
    /// If true, tax is not applied to transactions completed with this
    /// customer attached. The merchant must have collected and recorded
    /// the TaxExemptionNumber before setting this true.
    /// </summary>
    public bool IsTaxExempt { get; set; }

    /// <summary>
    /// Resale/exemption certificate number. Required for audit defense
    /// when IsTaxExempt is true should a tax authority challenge a
    /// zero-tax transaction.
    /// </summary>
    public string? TaxExemptionNumber { get; set; }

    // --- CRM (POS SPEC §3.2) ---

    /// <summary>
    /// Opt-in flag for email/SMS marketing. Email/phone are still captured
    /// operationally; this flag governs outbound campaign sends only and
    /// is honored by every campaign send regardless of channel.
    /// </summary>
    public bool MarketingOptIn { get; set; }

    /// <summary>
    /// LTV is denormalized on the customer row for fast display. Source
    /// of truth is the SUM(Transaction.Total) of completed (non-voided,
    /// non-refunded) transactions tied to this customer.
    /// </summary>
    public Money? LifetimeValue { get; set; }
    /// <summary>
    /// Counts the same completed transactions that are summed into LifetimeValue, so the two should
    /// change together. For example, completed sales of 20.00 and 30.00 give a count of 2 and a
    /// value of 50.00.
    /// </summary>
    public int LifetimeOrderCount { get; set; }
    public DateTimeOffset? LastPurchaseAt { get; set; }

    // --- Integrations ---

    public string? BooksOnlineCustomerId { get; set; }

    public string? Notes { get; set; }

    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Merchant Merchant { get; init; } = null!;
    public ICollection<CustomerAddress> Addresses { get; init; } = [];
    public ICollection<StoreCreditLedger> StoreCreditEntries { get; init; } = [];
    public ICollection<CustomerTag> Tags { get; init; } = [];
}
