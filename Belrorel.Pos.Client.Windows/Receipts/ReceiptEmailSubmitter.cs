/*
 * Turns a receipt into a saved outbox row. Each public method renders the document with
 * ReceiptEmailRenderer and fills a ReceiptEmailRequest that names either the sale's transaction id
 * or the refund id. It then passes the request and that id's bytes to the private EnqueueAsync.
 * That method builds a pending POST entry, takes the next sequence number from the table's current
 * maximum, adds the entry to the injected context and saves. Nothing is sent here; the entry
 * returned is the queued request.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Contracts.Receipts;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Receipts;

/// <summary>
/// Queues a receipt-email request through the client sync outbox. The request
/// references the sale or refund by its client-generated id and carries the
/// rendered receipt bodies.
/// </summary>
public sealed class ReceiptEmailSubmitter
{
    /// <summary>
    /// The context is injected and not owned, and the SaveChangesAsync in EnqueueAsync saves every
    /// pending change this context tracks, not only the new entry.
    /// </summary>
    private readonly ClientDbContext _context;

    public ReceiptEmailSubmitter(ClientDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Sale path: the request sets TransactionId and leaves RefundId unassigned, and the
    /// transaction id's bytes become the outbox entity id.
    /// </summary>
    public async Task<OutboxEntry> EnqueueAsync(
        Transaction transaction,
        ReceiptDocument document,
        string toEmail,
        CancellationToken cancellationToken)
    {
        var rendered = ReceiptEmailRenderer.Render(document);
        var payload = new ReceiptEmailRequest
        {
            MerchantId = transaction.MerchantId.ToString(),
            TransactionId = transaction.Id.ToString(),
            ReceiptNumber = document.Header.ReceiptNumber,
            ToEmail = toEmail,
            Subject = rendered.Subject,
            PlainTextBody = rendered.PlainText,
            HtmlBody = rendered.Html,
        };
        return await EnqueueAsync(payload, transaction.Id.Value.ToByteArray(), cancellationToken);
    }

    /// <summary>
    /// Refund path: the same shape, but RefundId takes the place of TransactionId and the refund
    /// id's bytes key the entry.
    /// </summary>
    public async Task<OutboxEntry> EnqueueRefundAsync(
        Refund refund,
        ReceiptDocument document,
        string toEmail,
        CancellationToken cancellationToken)
    {
        var rendered = ReceiptEmailRenderer.Render(document);
        var payload = new ReceiptEmailRequest
        {
            MerchantId = refund.MerchantId.ToString(),
            RefundId = refund.Id.ToString(),
            ReceiptNumber = document.Header.ReceiptNumber,
            ToEmail = toEmail,
            Subject = rendered.Subject,
            PlainTextBody = rendered.PlainText,
            HtmlBody = rendered.Html,
        };
        return await EnqueueAsync(payload, refund.Id.Value.ToByteArray(), cancellationToken);
    }

    private async Task<OutboxEntry> EnqueueAsync(
        ReceiptEmailRequest payload,
        byte[] entityId,
        CancellationToken cancellationToken)
    {
        // One timestamp serves as both CreatedAt and NextAttemptAt, so the entry is due for its
        // first attempt from the moment it is created.
        var now = DateTimeOffset.UtcNow;
        // Each call gets a fresh outbox id and a fresh idempotency key, so calling twice for the
        // same sale queues two separate sends; entity type, operation, endpoint and method are the
        // same for every receipt email.
        var entry = new OutboxEntry
        {
            Id = SyncOutboxId.New(),
            EntityType = "ReceiptEmail",
            EntityId = entityId,
            Operation = "Send",
            Endpoint = "/api/v1/receipts/email",
            Method = "POST",
            Payload = OutboxJson.Serialize(payload),
            IdempotencyKey = IdempotencyKey.New(),
            Status = OutboxStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
            Priority = -1,
            SequenceNumber = await NextSequenceNumberAsync(cancellationToken),
        };

        _context.OutboxEntries.Add(entry);
        await _context.SaveChangesAsync(cancellationToken);
        return entry;
    }

    private async Task<long> NextSequenceNumberAsync(CancellationToken cancellationToken)
    {
        // The nullable cast makes MaxAsync return null on an empty table instead of throwing, so
        // the first entry gets 1 and each later one gets the current maximum plus one across all
        // outbox entries.
        var current = await _context.OutboxEntries.MaxAsync(e => (long?)e.SequenceNumber, cancellationToken);
        return (current ?? 0) + 1;
    }
}
