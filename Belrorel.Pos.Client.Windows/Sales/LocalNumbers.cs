/*
 * Hands out the next number by reading the highest one already stored locally. Receipt and refund
 * numbers are both bounded by the same per-terminal block from ReceiptNumbers.Block, and
 * ReceiptNumbers.Next picks the result from that highest value. Outbox sequence numbers count up
 * across all entries.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Client.Windows.Sales;

public static class LocalNumbers
{
    public static async Task<long> NextReceiptNumberAsync(ClientDbContext db, Terminal terminal, CancellationToken cancellationToken = default)
    {
        (long first, long last) = ReceiptNumbers.Block(terminal.Number);
        // Only this terminal's rows inside its block count. The nullable cast makes MaxAsync
        // return null instead of throwing when no row matches.
        long? highestPending = await db.Transactions
            .Where(t => t.TerminalId == terminal.Id && t.ReceiptNumber >= first && t.ReceiptNumber <= last)
            .MaxAsync(t => (long?)t.ReceiptNumber, cancellationToken);
        return ReceiptNumbers.Next(terminal.Number, highestPending);
    }

    public static async Task<long> NextRefundNumberAsync(ClientDbContext db, Terminal terminal, CancellationToken cancellationToken = default)
    {
        (long first, long last) = ReceiptNumbers.Block(terminal.Number);
        // Refunds use the same block as receipts but take their maximum over the refund table
        // only.
        long? highestPending = await db.Refunds
            .Where(r => r.TerminalId == terminal.Id && r.RefundNumber >= first && r.RefundNumber <= last)
            .MaxAsync(r => (long?)r.RefundNumber, cancellationToken);
        return ReceiptNumbers.Next(terminal.Number, highestPending);
    }

    public static async Task<long> NextOutboxSequenceAsync(ClientDbContext db, CancellationToken cancellationToken = default)
    {
        long highestCommitted = await db.OutboxEntries.Select(e => (long?)e.SequenceNumber).MaxAsync(cancellationToken) ?? 0;
        // The database query cannot see entries that were added but not yet saved, so those are
        // counted too. For example, 7 committed plus two added entries numbered 8 and 9 gives 10,
        // and an empty outbox gives 1.
        long highestTracked = db.ChangeTracker.Entries<OutboxEntry>()
            .Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity.SequenceNumber)
            .DefaultIfEmpty(0L)
            .Max();
        return Math.Max(highestCommitted, highestTracked) + 1;
    }
}
