/*
 * Heads one refund or return at a location: the terminal, employee, optional shift, customer and
 * original sale, plus its totals and whether stock goes back. Returned lines and paid-out tenders
 * load through LineItems and Payments, each pointing back by RefundId. Like Transaction, it has a
 * device-assigned number, client and server timestamps, an idempotency key, a journal link and a
 * sync status. Only ServerRecordedAt, the journal link and SyncStatus can change after
 * construction.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Refunds;

public class Refund
{
    public required RefundId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required LocationId LocationId { get; init; }
    public required TerminalId TerminalId { get; init; }
    public required EmployeeId EmployeeId { get; init; }
    /// <summary>
    /// Nullable, like the sale's shift link, so a refund can be stored without a drawer shift.
    /// </summary>
    public ShiftId? ShiftId { get; init; }
    public CustomerId? CustomerId { get; init; }

    /// <summary>Null for returns without an original transaction.</summary>
    public TransactionId? OriginalTransactionId { get; init; }

    public required RefundType RefundType { get; init; }

    /// <summary>Device-assigned, unique per Location.</summary>
    public required long RefundNumber { get; init; }

    public required Money Subtotal { get; init; }
    public required Money TaxTotal { get; init; }
    public required Money Total { get; init; }
    /// <summary>
    /// The refund-level choice; each RefundLineItem also carries its own Restocked flag.
    /// </summary>
    public bool RestockItems { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Null when no approver was recorded.
    /// </summary>
    public EmployeeId? ApprovedByEmployeeId { get; init; }
    public required DateTimeOffset ClientRecordedAt { get; init; }
    public DateTimeOffset? ServerRecordedAt { get; set; }
    public required IdempotencyKey IdempotencyKey { get; init; }
    public string? BooksOnlineJournalEntryId { get; set; }

    /// <summary>Per-row sync coordination (doc 6 §8 rule 4).</summary>
    public SyncStatus SyncStatus { get; set; }

    // Navigation
    public Merchant Merchant { get; init; } = null!;
    public Location Location { get; init; } = null!;
    public Terminal Terminal { get; init; } = null!;
    public Employee Employee { get; init; } = null!;
    public Shift? Shift { get; init; }
    public Customer? Customer { get; init; }
    public Transaction? OriginalTransaction { get; init; }
    public Employee? ApprovedBy { get; init; }
    public ICollection<RefundLineItem> LineItems { get; init; } = [];
    public ICollection<RefundPayment> Payments { get; init; } = [];
}
