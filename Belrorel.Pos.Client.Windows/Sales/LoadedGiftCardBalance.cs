/*
 * Quotes post-load balances for the gift cards a sale loaded. FetchAsync reads the sale's card
 * lines and waits, through WaitUntilRecordedAsync, until the sale's outbox entry reports Synced.
 * It then asks the till API for each card's balance. Each step opens and disposes its own context
 * from the factory, so no context is held across the wait. Any miss shortens the answer instead of
 * failing the caller, and only cancellation escapes.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// One gift card this client loaded, and what it holds now — enough for the load slip and the
/// card's own receipt to quote its balance.
/// </summary>
public sealed record LoadedGiftCardBalance(TransactionLineItemId LineItemId, string Last4, long BalanceMinor);

/// <summary>
/// Reads the balance each of a load sale's cards holds after the load has synced: the load's
/// own create is waited for first, so a balance is either the server's answer after that load
/// or nothing at all (offline, still pending, or dead-lettered). A failed lookup answers with
/// nothing — never the pre-load value.
/// </summary>
public sealed class GiftCardLoadBalances(
    Func<ClientDbContext> contextFactory,
    ITillApi api,
    OutboxSignal? signal = null,
    SyncStatus? status = null)
{
    /// <summary>
    /// The longest to wait for the load's own outbox entry to reach <see cref="OutboxStatus.Synced"/>
    /// before answering with nothing.
    /// </summary>
    public TimeSpan WaitForSync { get; init; } = TimeSpan.FromSeconds(6);

    /// <see cref="WaitForSync"/>'s poll cadence — a status check, not an upload retry.
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// A load sale's gift-card lines that carry a card code; none for a training sale.
    /// </summary>
    public static async Task<List<SaleLineExtra>> LoadedCardsAsync(
        ClientDbContext db, Transaction sale, CancellationToken cancellationToken = default)
    {
        if (sale.IsTrainingMode)
        {
            return []; // a training sale issues nothing; there is no balance to quote
        }

        // The null-code filter runs in the database; IsGiftCard is applied in memory after the
        // rows are loaded.
        return (await db.SaleLineExtras.AsNoTracking()
                .Where(e => e.TransactionId == sale.Id && e.GiftCardCode != null)
                .ToListAsync(cancellationToken))
            .Where(e => e.IsGiftCard)
            .ToList();
    }

    /// <summary>
    /// The balance each of the sale's cards holds once the sale is on the server, keyed by the
    /// line that issued it. Waits for the sale's own entry to reach
    /// <see cref="OutboxStatus.Synced"/> (bounded) before reading. Every failure — no card lines, a
    /// pending/dead-lettered sale, a lookup that fails — answers with fewer (possibly zero)
    /// entries.
    /// </summary>
    public async Task<IReadOnlyList<LoadedGiftCardBalance>> FetchAsync(
        Transaction sale, CancellationToken cancellationToken = default)
    {
        try
        {
            List<SaleLineExtra> cards;
            await using (var db = contextFactory())
            {
                cards = await LoadedCardsAsync(db, sale, cancellationToken);
            }

            // A sale with no card lines never waits. Otherwise an upload that is not confirmed
            // ends the fetch before any lookup.
            if (cards.Count == 0 || !await WaitUntilRecordedAsync(sale, cancellationToken))
            {
                return [];
            }

            var balances = new List<LoadedGiftCardBalance>();
            foreach (var card in cards)
            {
                // A lookup that does not return Ok is skipped, so the list can hold fewer cards
                // than the sale loaded. Last4 comes from the server's answer, not from the local
                // code.
                if (await api.LookupGiftCardAsync(card.GiftCardCode!, cancellationToken) is
                    TillApiResult<GiftCardBalance>.Ok found)
                {
                    balances.Add(new LoadedGiftCardBalance(card.LineItemId, found.Value.Last4, found.Value.BalanceMinor));
                }
            }

            return balances;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure, such as a database or API exception, becomes an empty list;
            // cancellation still propagates to the caller.
            return [];
        }
    }

    /// <summary>
    /// True once the sale's own create has been delivered; false when it has dead-lettered, has
    /// gone missing, the till is offline, or it has not been delivered within <see cref="WaitForSync"/>.
    /// </summary>
    private async Task<bool> WaitUntilRecordedAsync(Transaction sale, CancellationToken cancellationToken)
    {
        // Outbox rows store EntityId in this byte form, as the refund entry written in the
        // exchange code also shows.
        var entityId = sale.Id.Value.ToByteArray();
        // The deadline is fixed once; the default 6 s and 250 ms cadence allow roughly 24 polls.
        var deadline = DateTimeOffset.UtcNow + WaitForSync;
        // Pokes the signal once, if one was given, before the first status read.
        signal?.Poke();
        while (true)
        {
            OutboxStatus? entryStatus;
            await using (var db = contextFactory())
            {
                // A fresh no-tracking context each round reads the current row. Projecting to a
                // nullable status makes a missing row come back as null.
                entryStatus = await db.OutboxEntries.AsNoTracking()
                    .Where(e => e.EntityType == "Transaction" && e.EntityId == entityId)
                    .Select(e => (OutboxStatus?)e.Status)
                    .FirstOrDefaultAsync(cancellationToken);
            }

            // Any other status, such as Pending, falls through and the wait continues.
            switch (entryStatus)
            {
                case OutboxStatus.Synced:
                    return true;
                case null or OutboxStatus.DeadLetter:
                    return false; // never delivered: no balance to read
            }

            // An offline till will never see the server; a slow link gets a bounded wait.
            if (status?.State == SyncIndicatorState.Offline || DateTimeOffset.UtcNow >= deadline)
            {
                // An offline indicator ends the wait at once, and a null status object never
                // counts as offline. The deadline is checked after a read, so even a zero
                // WaitForSync reads once.
                return false;
            }

            // Cancellation during the delay throws out to FetchAsync, which lets it through.
            await Task.Delay(PollInterval, cancellationToken);
        }
    }
}
