/*
 * Heads one sale: who rang it up, where, on which terminal and shift, its money totals and the
 * receipt number printed for the customer. Line items, cart-level discounts and taxes, payments
 * and adjustments each point back by TransactionId and load into the collections here. Identity
 * and money totals are init-only, so a recorded sale's figures never change in place. Signed
 * TransactionAdjustment rows record later changes to the total instead. Only Status,
 * ServerRecordedAt, the journal entry link and SyncStatus stay settable.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sales;

public class Transaction
{
    public required TransactionId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required LocationId LocationId { get; init; }
    public required TerminalId TerminalId { get; init; }
    public required EmployeeId EmployeeId { get; init; }
    /// <summary>
    /// Nullable, so a sale can be stored without being tied to a drawer shift.
    /// </summary>
    public ShiftId? ShiftId { get; init; }
    /// <summary>
    /// Null for a sale with no customer attached.
    /// </summary>
    public CustomerId? CustomerId { get; init; }

    /// <summary>Device-assigned, pre-printed on the receipt at sale time, unique per Location.</summary>
    public required long ReceiptNumber { get; init; }

    /// <summary>
    /// Starts as Completed, so a sale built without setting Status counts as completed.
    /// </summary>
    public TransactionStatus Status { get; set; } = TransactionStatus.Completed;

    public required Money Subtotal { get; init; }
    public required Money DiscountTotal { get; init; }
    public required Money TaxTotal { get; init; }
    public required Money TipTotal { get; init; }
    public required Money Total { get; init; }
    public bool IsTaxInclusive { get; init; }

    /// <summary>Whole-transaction — flatly excluded from reports, COGS, sync, refunds (doc 5B.14).</summary>
    public bool IsTrainingMode { get; init; }

    public required DateTimeOffset ClientRecordedAt { get; init; }
    /// <summary>
    /// Null until the server records the sale, while ClientRecordedAt always holds the device's
    /// time.
    /// </summary>
    public DateTimeOffset? ServerRecordedAt { get; set; }

    /// <summary>Device-generated uuid_v7, unique per (location, key) (doc 3A §3.15).</summary>
    public required IdempotencyKey IdempotencyKey { get; init; }

    public string? BooksOnlineJournalEntryId { get; set; }

    /// <summary>
    /// Per-row sync coordination (doc 6 §8 rule 4), mapped to a column.
    /// </summary>
    public SyncStatus SyncStatus { get; set; }

    // Navigation
    public Merchant Merchant { get; init; } = null!;
    public Location Location { get; init; } = null!;
    public Terminal Terminal { get; init; } = null!;
    public Employee Employee { get; init; } = null!;
    public Shift? Shift { get; init; }
    public Customer? Customer { get; init; }
    public ICollection<TransactionLineItem> LineItems { get; init; } = [];
    public ICollection<TransactionDiscount> CartDiscounts { get; init; } = [];
    public ICollection<TransactionTax> CartTaxes { get; init; } = [];
    public ICollection<TransactionPayment> Payments { get; init; } = [];
    public ICollection<TransactionAdjustment> Adjustments { get; init; } = [];
}
