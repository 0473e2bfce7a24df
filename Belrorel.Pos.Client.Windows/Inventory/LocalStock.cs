/*
 * Reconciles the till's local stock mirror with server snapshots and with local sales and refunds.
 * ReplaceAsync first gets from PendingChangesAsync the signed per-variant delta of sales and
 * restocked refunds whose outbox rows are not yet synced. It then writes the server count plus
 * that delta into each row, adds rows it lacks and removes rows the snapshot omits. ApplySaleAsync
 * and ApplyRefundAsync both go through MoveAsync, which adjusts tracked rows in place. No method
 * here saves, so changes stay in the caller's context until the caller saves them.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Contracts.Inventory;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Inventory;

/// <summary>
/// Keeps the local <see cref="StockLevel"/> mirror honest across the offline lifecycle:
/// adopt the server's figure after a SYNC, and move it for every local sale/refund —
/// on top of whatever unsynced movements the mirror still lags by (see
/// <see cref="PendingChangesAsync"/>).
/// </summary>
public static class LocalStock
{
    /// <summary>
    /// The unsynced offline movements per variant, as a signed delta:
    /// <c>mirror = server + pending</c>. A sale writes its mirror move to the
    /// local DB immediately, but the server only receives it on the next drain.
    /// After a SYNC the server snapshot supersedes exactly the movements it had
    /// already applied (the acknowledged outbox rows) — everything still queued
    /// is added back onto the incoming snapshot, so a single SYNC refreshes the
    /// count without hiding that local sales are waiting to upload.
    /// </summary>
    private static async Task<Dictionary<ProductVariantId, int>> PendingChangesAsync(
        ClientDbContext db, CancellationToken cancellationToken)
    {
        // Any outbox status other than Synced counts as pending, and only Transaction and Refund
        // rows are read, so other entity types never affect stock.
        var unsynced = await db.OutboxEntries
            .AsNoTracking()
            .Where(e => e.Status != OutboxStatus.Synced
                        && (e.EntityType == "Transaction" || e.EntityType == "Refund"))
            .Select(e => new { e.EntityType, e.EntityId })
            .ToListAsync(cancellationToken);
        var deltas = new Dictionary<ProductVariantId, int>();
        // With nothing queued the map is empty, and ReplaceAsync then adopts the server figures
        // unchanged.
        if (unsynced.Count == 0) return deltas;

        // The stored EntityId strings are turned back into typed ids so they can be matched
        // against the line-item foreign keys.
        var saleIds = unsynced.Where(p => p.EntityType == "Transaction")
            .Select(p => new TransactionId(new Ulid(p.EntityId))).ToList();
        var refundIds = unsynced.Where(p => p.EntityType == "Refund")
            .Select(p => new RefundId(new Ulid(p.EntityId))).ToList();

        // Each line-item query runs only when there are ids to look up. Rows are projected to an
        // anonymous type in SQL and reshaped into tuples in memory.
        var sold = saleIds.Count == 0
            ? new List<(ProductVariantId VariantId, int Quantity)>()
            : (await db.TransactionLineItems.AsNoTracking()
                .Where(l => saleIds.Contains(l.TransactionId))
                .Select(l => new { l.VariantId, l.Quantity })
                .ToListAsync(cancellationToken))
                .Select(l => (l.VariantId, l.Quantity)).ToList();
        // Only restocked refund lines are counted, which matches what ApplyRefundAsync moved
        // locally.
        var returned = refundIds.Count == 0
            ? new List<(ProductVariantId VariantId, int Quantity)>()
            : (await db.RefundLineItems.AsNoTracking()
                .Where(l => refundIds.Contains(l.RefundId) && l.Restocked)
                .Select(l => new { l.VariantId, l.Quantity })
                .ToListAsync(cancellationToken))
                .Select(l => (l.VariantId, l.Quantity)).ToList();

        // Sales subtract and restocked refunds add. For example, pending sales of 3 and 2 plus a
        // restocked refund of 1 for one variant give -3 - 2 + 1 = -4.
        foreach (var (variantId, quantity) in sold)
            deltas[variantId] = deltas.GetValueOrDefault(variantId) - quantity;
        foreach (var (variantId, quantity) in returned)
            deltas[variantId] = deltas.GetValueOrDefault(variantId) + quantity;
        return deltas;
    }

    /// <summary>
    /// Replaces the mirror with the server's figures — more authoritative than any
    /// local approximation once the operator is connected (restock/adjust done
    /// elsewhere, or an offline sale the server has since applied). The mirror keeps
    /// only what the server reports; rows the server has no notion of are dropped.
    /// Returns how many rows were added, updated or dropped.
    /// </summary>
    public static async Task<int> ReplaceAsync(
        ClientDbContext db, StockLevelsResponse response, DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var pending = await PendingChangesAsync(db, cancellationToken);
        var local = await db.StockLevels.ToDictionaryAsync(s => s.VariantId, cancellationToken);
        var changed = 0;
        var seen = new HashSet<ProductVariantId>();
        foreach (var level in response.Levels)
        {
            // Unparseable ids are skipped, and so is every repeat of a variant after its first
            // entry. The seen set also decides which local rows survive the removal pass below.
            if (!ProductVariantId.TryParse(level.VariantId, out var variantId)
                || !seen.Add(variantId))
            {
                continue;
            }
            // Example: the server reports 10 on hand and the pending delta is -4, so the mirror
            // stores 6, still reflecting the sales awaiting upload.
            var onHand = level.OnHand + pending.GetValueOrDefault(variantId);
            if (local.TryGetValue(variantId, out var existing))
            {
                // Rows already matching are not counted and keep their UpdatedAt, so the returned
                // count reflects only real changes.
                if (existing.OnHand == onHand
                    && existing.LowStockThreshold == level.LowStockThreshold)
                {
                    continue;
                }
                existing.OnHand = onHand;
                existing.LowStockThreshold = level.LowStockThreshold;
                existing.UpdatedAt = now;
            }
            else
            {
                db.StockLevels.Add(new StockLevel
                {
                    VariantId = variantId,
                    OnHand = onHand,
                    LowStockThreshold = level.LowStockThreshold,
                    UpdatedAt = now,
                });
            }
            changed++;
        }
        // Removals are counted too, so the result is additions plus updates plus removals.
        foreach (var stale in local.Values.Where(s => !seen.Contains(s.VariantId)))
        {
            db.StockLevels.Remove(stale);
            changed++;
        }
        return changed;
    }

    /// <summary>A sale's mutation: subtract every variant's sold quantity.</summary>
    public static Task ApplySaleAsync(
        ClientDbContext db, Transaction sale, CancellationToken cancellationToken = default) =>
        MoveAsync(db, sale.LineItems.Select(l => (l.VariantId, -l.Quantity)), cancellationToken);

    /// <summary>A refund's mutation: add back only the lines the operator restocked.</summary>
    public static Task ApplyRefundAsync(
        ClientDbContext db, Belrorel.Pos.Domain.Refunds.Refund refund, CancellationToken cancellationToken = default) =>
        MoveAsync(db, refund.LineItems.Where(l => l.Restocked).Select(l => (l.VariantId, l.Quantity)), cancellationToken);

    /// <summary>
    /// Each move is applied on its own. A variant appearing on several lines is loaded once and
    /// then found in Local, so its quantities accumulate on one tracked entity.
    /// </summary>
    private static async Task MoveAsync(
        ClientDbContext db, IEnumerable<(ProductVariantId VariantId, int Quantity)> moves,
        CancellationToken cancellationToken)
    {
        // Check the change tracker first so a level already loaded or added in
        // this context is found without another query.
        foreach (var (variantId, quantity) in moves)
        {
            var level = db.StockLevels.Local.FirstOrDefault(s => s.VariantId == variantId)
                        ?? await db.StockLevels.FirstOrDefaultAsync(s => s.VariantId == variantId, cancellationToken);
            if (level is null) continue; // unknown to the mirror — the next SYNC fixes it up
            // Sale quantities arrive negated, and nothing clamps the result, so OnHand can drop
            // below zero. UpdatedAt uses the current UTC time rather than a caller-supplied
            // timestamp.
            level.OnHand += quantity;
            level.UpdatedAt = DateTimeOffset.UtcNow;
        }
    }
}
