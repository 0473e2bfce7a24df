/*
 * Moves per-location stock for sales, restocked refund lines, manual adjustments and physical
 * counts, adding a StockMovement history row beside every change to an Inventory row. The sale and
 * refund paths first keep only lines whose product tracks inventory. They then load the location's
 * matching Inventory rows in one query and pass each line to Apply, which creates a missing row at
 * zero, shifts the quantity and adds the movement. None of these methods saves.
 * SaveWithConcurrencyRetryAsync runs a stage delegate and saves, and because a conflict clears the
 * change tracker, the stage must redo the whole apply each time.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Inventory;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Infrastructure;

/// <summary>
/// Applies stock changes and records the audit trail
/// (<c>docs/specification.md</c>s.6.1). Single place where stock moves,
/// so a sale or a refund can never leave the two out of step - the row in
/// <see cref="Inventory"/> and the historical record it refers back to are
/// written together, in the same unit of work.
///
/// Optimistic concurrency: loads the tracked variant's <see cref="Inventory"/>
/// row, mutates <c>QuantityOnHand</c>, and relies on the optimistic
/// version column so two concurrent updates to the same variant at the
/// same location resolve deterministically - the later writer sees a
/// <see cref="DbUpdateConcurrencyException"/>, re-runs the apply, and the
/// second pass reads the first writer's committed row before layering its
/// movement on top. <see cref="SaveWithConcurrencyRetryAsync"/> is the
/// shared retry primitive for the sale/refund write paths so the
/// behaviour is consistent.
/// </summary>
public static class InventoryAdjuster
{
    /// <summary>
    /// Counts every save, the first included: a conflict on attempts 1 and 2 is retried, and a
    /// conflict on attempt 3 escapes to the caller.
    /// </summary>
    public const int MaxSaveAttempts = 3;

    /// <summary>
    /// Retries a concurrency-conflicted <c>SaveChangesAsync</c> by clearing
    /// the change tracker and re-running the full apply (<paramref name="stage"/>).
    /// </summary>
    /// <remarks>
    /// SQLite's single-writer lock can surface as a unique-key violation to a
    /// second writer rather than an optimistic concurrency exception - both are
    /// handled as retryable by the catch filter below.
    /// </remarks>
    public static async Task SaveWithConcurrencyRetryAsync(
        PosDbContext db,
        Func<Task> stage,
        CancellationToken cancellationToken)
    {
        // Starting at one means the filter attempt < MaxSaveAttempts allows at most two retries,
        // so stage runs at most three times.
        var attempt = 1;
        while (true)
        {
            // Track afresh on each attempt so the concurrency token on every
            // Inventory lookup is the freshest committed version.
            await stage();
            try
            {
                // Any exception the filter rejects, including a conflict on the last attempt,
                // leaves this method with the tracker still holding the staged entities.
                await db.SaveChangesAsync(cancellationToken);
                return;
            }
            catch (DbUpdateException ex) when (attempt < MaxSaveAttempts && IsRetryableConflict(ex))
            {
                // SaveChangesAsync leaves the failing entities Modified /
                // Added in the tracker, which would re-attempt the same
                // stale values. Clear and loop so the stage re-reads.
                db.ChangeTracker.Clear();
                // The next iteration reruns stage against an empty tracker, so stage must reload
                // and re-add everything it needs rather than reuse entities from the failed
                // attempt.
                attempt++;
            }
        }
    }

    /// <summary>
    /// A conflict is retryable when:
    /// - it is an optimistic concurrency violation, OR
    /// - it is a unique-key violation and one of the entries being added is
    ///   an <see cref="Inventory"/>, <c>GiftCard</c> or <c>StoreCreditAccount</c>
    ///   row - a concurrent writer created the same row first.
    /// Retrying is correct because the ChangeTracker is cleared and the stage
    /// re-runs on a fresh snapshot; persistent conflicts still escape after
    /// <see cref="MaxSaveAttempts"/>.
    /// </summary>
    private static bool IsRetryableConflict(DbUpdateException ex)
    {
        // Checked first: a failed optimistic version check is retryable whatever entities were
        // involved.
        if (ex is DbUpdateConcurrencyException) return true;
        // Only a unique violation is examined further; any other database error returns false and
        // is not retried.
        if (DbErrorClassifier.Classify(ex) == DbErrorKind.UniqueViolation)
        {
            // Only Added entries count, so a unique violation on an updated or deleted entry, or
            // on an added entity of another type, still propagates.
            return ex.Entries.Any(e =>
                e.State == EntityState.Added &&
                (e.Entity is Domain.Inventory.Inventory
                   or Domain.GiftCards.GiftCard
                   or Infrastructure.ServerTill.StoreCreditAccount));
        }
        return false;
    }
    /// <summary>
    /// Decrements stock for each tracked sale line at the transaction's location and stages the
    /// changes without saving. A line of 2 for a variant holding 5 leaves QuantityOnHand 3 and a
    /// Sale movement of before 5, change -2, after 3.
    /// </summary>
    public static async Task ApplySaleAsync(Transaction tx, PosDbContext db, CancellationToken cancellationToken)
    {
        // Only variants whose product tracks inventory move stock; the lookup
        // runs without tracking so nothing already loaded is disturbed.
        var trackedVariants = await TrackedVariantsAsync(
            db,
            tx.LineItems.Select(l => (l.ProductId, l.VariantId, l.Quantity)),
            cancellationToken);
        // No tracked variant means no inventory query and no movements.
        if (trackedVariants.Count == 0) return;

        var inventoryByVariant = await LoadInventoryAsync(
            db, tx.LocationId, trackedVariants.Keys, cancellationToken);

        // Stamped with the server's clock, not the till's: inventory and the
        // records that describe it keep one time whatever the device drifts to.
        var now = tx.ServerRecordedAt ?? DateTimeOffset.UtcNow;
        // Iterates the original lines rather than the map, so two lines for one variant apply in
        // turn: with 10 on hand and lines of 2 and 3, the movements read 10 to 8, then 8 to 5, on
        // the same tracked row.
        foreach (var line in tx.LineItems)
        {
            if (!trackedVariants.ContainsKey(line.VariantId)) continue;

            Apply(db, inventoryByVariant, tx.LocationId, line.VariantId,
                quantityChange: -line.Quantity,
                StockMovementType.Sale,
                relatedTransactionId: tx.Id,
                relatedRefundId: null,
                recordedByEmployeeId: tx.EmployeeId,
                recordedAt: now);
        }
    }

    /// <summary>
    /// Mirrors the sale path, except that only lines flagged Restocked return stock; other refunded
    /// lines leave inventory untouched.
    /// </summary>
    public static async Task ApplyRefundAsync(Refund refund, PosDbContext db, CancellationToken cancellationToken)
    {
        var restocked = refund.LineItems.Where(l => l.Restocked).ToList();
        // A refund with nothing restocked returns before any database query.
        if (restocked.Count == 0) return;

        var trackedVariants = await TrackedVariantsAsync(
            db,
            restocked.Select(l => (l.ProductId, l.VariantId, l.Quantity)),
            cancellationToken);
        if (trackedVariants.Count == 0) return;

        var inventoryByVariant = await LoadInventoryAsync(
            db, refund.LocationId, trackedVariants.Keys, cancellationToken);

        var now = refund.ServerRecordedAt ?? DateTimeOffset.UtcNow;
        foreach (var line in restocked)
        {
            if (!trackedVariants.ContainsKey(line.VariantId)) continue;

            Apply(db, inventoryByVariant, refund.LocationId, line.VariantId,
                quantityChange: line.Quantity,  // the refund direction - stock comes back in
                StockMovementType.Refund,
                relatedTransactionId: null,
                relatedRefundId: refund.Id,
                recordedByEmployeeId: refund.EmployeeId,
                recordedAt: now);
        }
    }

    /// <summary>
    /// Adds <paramref name="quantityChange"/> to one variant's stock at a
    /// location and records the movement - the shared step behind a sale,
    /// a refund, and a stock adjustment. <paramref name="inventoryByVariant"/>
    /// lets a caller doing several at once load the rows once, for all of
    /// them, rather than once per change.
    /// </summary>
    private static void Apply(
        PosDbContext db,
        Dictionary<ProductVariantId, Inventory> inventoryByVariant,
        LocationId locationId,
        ProductVariantId variantId,
        int quantityChange,
        StockMovementType movementType,
        TransactionId? relatedTransactionId,
        RefundId? relatedRefundId,
        EmployeeId? recordedByEmployeeId,
        DateTimeOffset recordedAt,
        string? reason = null)
    {
        // The map is lookup and cache together: a row created here is stored back into it, so a
        // later change for the same variant in the same call updates that row instead of adding a
        // second Inventory row for the same location and variant.
        if (!inventoryByVariant.TryGetValue(variantId, out var inventory))
        {
            // A variant with no row yet - first movement of it here.
            inventory = new Inventory
            {
                Id = InventoryId.New(),
                LocationId = locationId,
                VariantId = variantId,
                QuantityOnHand = 0,
                UpdatedAt = recordedAt
            };
            db.Inventory.Add(inventory);
            inventoryByVariant[variantId] = inventory;
        }

        // The before value is read from the tracked row after any earlier change in this unit of
        // work, so consecutive movements chain. No lower bound is applied: selling 4 against 1 on
        // hand records an after of -3.
        var before = inventory.QuantityOnHand;
        var after = before + quantityChange;

        inventory.QuantityOnHand = after;
        inventory.UpdatedAt = recordedAt;
        // Sale movements carry only the transaction id and refund movements only the refund id;
        // adjustments and counts carry neither but may carry a reason.
        db.StockMovements.Add(new StockMovement
        {
            Id = StockMovementId.New(),
            LocationId = locationId,
            VariantId = variantId,
            MovementType = movementType,
            QuantityChange = quantityChange,
            QuantityBefore = before,
            QuantityAfter = after,
            RelatedTransactionId = relatedTransactionId,
            RelatedRefundId = relatedRefundId,
            RecordedByEmployeeId = recordedByEmployeeId,
            Reason = reason,
            RecordedAt = recordedAt
        });
    }

    /// <summary>Manual add / remove / return / transfer-stock.</summary>
    public static async Task<Inventory> AdjustAsync(
        PosDbContext db, LocationId locationId, ProductVariantId variantId,
        int quantityChange, StockMovementType movementType,
        EmployeeId? recordedBy, string? reason, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Loads only this variant's row. Apply creates one at zero if it is absent, so
        // map[variantId] always exists on return. The signed change and movement type are recorded
        // exactly as given.
        var map = await LoadInventoryAsync(db, locationId, new[] { variantId }, cancellationToken);
        Apply(db, map, locationId, variantId, quantityChange, movementType,
            null, null, recordedBy, now, reason);
        return map[variantId];
    }

    /// <summary>Physical count - records the variance from what was expected.</summary>
    public static async Task<Inventory> CountAsync(
        PosDbContext db, LocationId locationId, ProductVariantId variantId, int counted,
        EmployeeId? recordedBy, string? reason, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var map = await LoadInventoryAsync(db, locationId, new[] { variantId }, cancellationToken);
        // A variant with no row is expected to hold 0. Counting 7 against 10 on hand records a
        // change of -3, and counting 7 with no row creates one and records +7.
        var expected = map.TryGetValue(variantId, out var inv) ? inv.QuantityOnHand : 0;
        Apply(db, map, locationId, variantId, counted - expected,
            StockMovementType.Count, null, null, recordedBy, now, reason);
        // Set after Apply so it lands on the row Apply may just have created; only counts stamp
        // LastCountedAt.
        map[variantId].LastCountedAt = now;
        return map[variantId];
    }

    /// <summary>
    /// Of the variants in this transaction or refund, the ones that track
    /// inventory, mapped to their product. A variant whose product is not
    /// found or does not track inventory is excluded.
    /// </summary>
    private static async Task<Dictionary<ProductVariantId, ProductId>> TrackedVariantsAsync(
        PosDbContext db,
        IEnumerable<(ProductId ProductId, ProductVariantId VariantId, int Quantity)> lines,
        CancellationToken cancellationToken)
    {
        // The TrackInventory flag lives on the product, so the variants are
        // grouped by product and the products looked up once.
        var byProduct = lines
            .GroupBy(l => l.ProductId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.VariantId).Distinct().ToList());

        var productIds = byProduct.Keys.ToList();

        var trackedProductIds = await db.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id) && p.TrackInventory)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        var map = new Dictionary<ProductVariantId, ProductId>();
        // Iterating the products found, rather than all requested, drops products missing from the
        // table or with TrackInventory false. byProduct[pid] always hits, because every returned
        // id came from its keys.
        foreach (var pid in trackedProductIds)
            foreach (var vid in byProduct[pid])
                map[vid] = pid;
        return map;
    }

    private static async Task<Dictionary<ProductVariantId, Inventory>> LoadInventoryAsync(
        PosDbContext db,
        LocationId locationId,
        IEnumerable<ProductVariantId> variantIds,
        CancellationToken cancellationToken)
    {
        // Distinct keeps the IN list short when several lines name the same variant.
        var ids = variantIds.Distinct().ToList();

        // Unlike the product lookup, these rows are tracked, since Apply edits them and the save
        // checks their version column.
        var rows = await db.Inventory
            .Where(i => i.LocationId == locationId && ids.Contains(i.VariantId))
            .ToListAsync(cancellationToken);

        // ToDictionary throws if two rows share a variant at this location. A variant with no row
        // is simply absent, which Apply treats as its first movement here.
        return rows.ToDictionary(i => i.VariantId);
    }
}
