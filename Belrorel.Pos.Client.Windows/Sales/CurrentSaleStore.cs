/*
 * Keeps the till's in-progress sale as JSON in one database row, stamped with this process's run
 * so that a reader can tell a cart left by a closed application from its own. Save,
 * SavePendingCard, ClearPendingCard and Clear each open a fresh context, read the row, adjust the
 * cart and pass it to Write, which updates, inserts or deletes that row. A card awaiting the
 * terminal is carried across ordinary saves and is dropped only by ClearPendingCard or Clear.
 * RemoveWithAsync only stages a delete on the caller's context.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Persistence;
using System.Text.Json;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// The sale in progress, as the till persists it after each change.
/// This is a convenience rather than an authority: a sale that fails to save or restore must
/// cost the cashier a refreshed till, not get in the way of taking payment now — hence the
/// swallowed exceptions throughout.
/// </summary>
public sealed class CurrentSaleStore
{
    /// <summary>
    /// Called once per operation, and each context is disposed when that operation ends, so no
    /// tracked state carries over between calls.
    /// </summary>
    private readonly Func<ClientDbContext> _contextFactory;
    /// <summary>
    /// Stamped on every write and compared on Load to set FromEarlierRun.
    /// </summary>
    private readonly Guid _runId;

    public CurrentSaleStore(Func<ClientDbContext> contextFactory, Guid runId)
    {
        _contextFactory = contextFactory;
        _runId = runId;
    }

    /// <summary>
    /// Persists what the till is working on — possibly nothing, which removes the row, the
    /// right answer while the cashier is on a screen with nothing to show. A card waiting on
    /// the terminal is kept whatever the rest of the till holds: until it is resolved, the
    /// only place the record of it exists is here — or there, in the terminal.
    /// </summary>
    public void Save(CurrentCart cart)
    {
        try
        {
            using var db = _contextFactory();
            var row = db.CurrentSales.Find(CurrentSale.SingletonId);
            // The stored pending card overrides whatever the incoming cart carries, so a save from
            // the cart screen can neither drop nor replace it. Example: with an empty cart and a
            // stored card, the row stays and holds that card; with no stored card, the row is
            // deleted.
            var waiting = row is null ? null : Deserialize(row.CartJson)?.PendingCard;
            Write(db, row, (cart ?? new CurrentCart([], null, null, null)) with { PendingCard = waiting },
                waiting);
        }
        catch (Exception)
        {
        }
    }

    public void Clear()
    {
        try
        {
            using var db = _contextFactory();
            // A null cart makes Write delete the row outright, including any pending card it held.
            Write(db, db.CurrentSales.Find(CurrentSale.SingletonId), null, null);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Remembers a card taken on the terminal but not settled, published before the terminal is
    /// asked to cancel: from that moment the card may be on the customer's statement, so
    /// nothing may be rung and the record of the attempt must survive this application closing
    /// before the outcome is known. <returns>false if it could not be saved — the caller must
    /// not allow the till to be closed over it.</returns>
    /// </summary>
    public bool SavePendingCard(PendingCardPayment payment)
    {
        try
        {
            using var db = _contextFactory();
            var row = db.CurrentSales.Find(CurrentSale.SingletonId);
            // With no row, or a row that will not parse, the card is written onto an empty cart so
            // that it is still stored.
            var cart = (row is null ? null : Deserialize(row.CartJson))
                       ?? new CurrentCart([], null, null, null);
            Write(db, row, cart with { PendingCard = payment }, payment);
            // Reached only after SaveChanges has returned, so true means the card was committed.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void ClearPendingCard()
    {
        try
        {
            using var db = _contextFactory();
            var row = db.CurrentSales.Find(CurrentSale.SingletonId);
            if (row is null)
            {
                return;
            }

            // An unreadable row is left as it is rather than overwritten.
            if (Deserialize(row.CartJson) is not { } cart)
            {
                return;
            }
            // Passing null as pending lets Write delete the row if the cart has no lines and no
            // exchange.
            Write(db, row, cart with { PendingCard = null }, null);
        }
        catch (Exception)
        {
            // Stale record only: the sale took its receipt and will not come back.
        }
    }

    /// <summary>
    /// Goes through Load, so a row that cannot be read yields no pending card.
    /// </summary>
    public PendingCardPayment? LoadPendingCard() => Load()?.Cart.PendingCard;

    /// <summary>Writes the cart, or removes the row when there is nothing to keep — and
    /// keeps the row regardless of the cart when a card is mid-presentation, wherever on the
    /// till it was taken — unless nothing is worth keeping. The one row stops the store from
    /// growing without bound.</summary>
    private void Write(ClientDbContext db, CurrentSale? row, CurrentCart? cart,
        PendingCardPayment? pending)
    {
        // A null cart deletes the row even when pending is set, while a non-null empty cart
        // deletes it only when pending is null.
        if (cart is null || (!cart.HasContent && pending is null))
        {
            if (row is not null)
            {
                db.CurrentSales.Remove(row);
                db.SaveChanges();
            }
            return;
        }

        var json = JsonSerializer.Serialize(cart, JsonOptions);
        if (row is null)
        {
            // The key is set here rather than by the database, matching ValueGeneratedNever, so
            // the insert lands at SingletonId.
            db.CurrentSales.Add(new CurrentSale
            {
                Id = CurrentSale.SingletonId,
                RunId = _runId,
                CartJson = json,
                SavedAt = DateTimeOffset.UtcNow
            });
        }
        else
        {
            row.RunId = _runId;
            row.CartJson = json;
            row.SavedAt = DateTimeOffset.UtcNow;
        }
        // The row came from Find on this same context and is tracked, so this one call commits
        // either the insert or the in-place update.
        db.SaveChanges();
    }

    private static CurrentCart? Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<CurrentCart>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // An unreadable record is a stale record: it must not keep the application from
            // starting.
            return null;
        }
    }

    /// <summary>
    /// Reads the stored sale, or null if there is none or it cannot be read — a record from an
    /// older shape of the cart is a lost convenience, not a reason not to start.
    /// </summary>
    public StoredCurrentSale? Load()
    {
        try
        {
            using var db = _contextFactory();
            var row = db.CurrentSales.AsNoTracking().FirstOrDefault(s => s.Id == CurrentSale.SingletonId);
            if (row is null)
            {
                return null;
            }

            // Parsed directly rather than through Deserialize, so a JsonException here is caught
            // by the outer handler, and either path returns null.
            var cart = JsonSerializer.Deserialize<CurrentCart>(row.CartJson, JsonOptions);
            // Lines defaults to empty in case a stored document deserializes it as null. Example:
            // a row stamped by a previous process's run differs from this _runId and gives
            // FromEarlierRun true; once this run saves, it gives false.
            return cart is null
                ? null
                : new StoredCurrentSale(cart with { Lines = cart.Lines ?? [] },
                    row.RunId != _runId) { SavedAt = row.SavedAt };
        }
        catch (Exception)
        {
            // A row that will not be read is one nobody adopts: the sale it held is lost and
            // must not end up holding the lifecycle open until the next start.
            return null;
        }
    }

    /// <summary>
    /// Removes the saved sale as part of persisting something else — settling a sale must not
    /// wait on a second database operation that can fail after the first has taken effect,
    /// leaving a completed sale recorded while the cart it closed is offered back.
    /// </summary>
    public static async Task RemoveWithAsync(ClientDbContext db,
        CancellationToken cancellationToken = default)
    {
        // Found through the caller's context so that the delete commits in the caller's own
        // SaveChanges, together with whatever else it saves. Nothing is saved here.
        var row = await db.CurrentSales.FindAsync([CurrentSale.SingletonId], cancellationToken);
        if (row is not null)
        {
            db.CurrentSales.Remove(row);
        }
    }

    /// <summary>
    /// Web defaults write camelCase names and match names case-insensitively on read, for every
    /// serialize and parse in the store.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A single value per process, generated once when the type is initialized.
    /// </summary>
    public static readonly Guid ProcessRunId = Guid.NewGuid();
}

/// <param name="Cart">What was on the till, in the shape it was saved.</param>
/// <param name="FromEarlierRun">The cart was left by an application that has since closed, as
/// opposed to one still open — a cart present at launch is otherwise mid-entry when a card
/// decision concludes, and must not be carried into the screen that follows.</param>
public sealed record StoredCurrentSale(CurrentCart Cart, bool FromEarlierRun)
{
    /// <summary>When the till was left, for the notice a restored sale is prefaced with.</summary>
    public DateTimeOffset SavedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// What the till had on it, in the shape it was given back: the entered lines, the discount on
/// the order, the customer on the sale, and the exchange as far as it had got. The one
/// serialized into the stored row, so it stays JSON-plain: ids travel as the text they are, and
/// a line's money takes the decimal carried on the wire rather than being recomputed.
/// </summary>
public sealed record CurrentCart(IReadOnlyList<ParkedLine> Lines, ParkedDiscount? OrderDiscount,
    string? CustomerId, ExchangeSnapshot? Exchange, PendingCardPayment? PendingCard = null,
    bool Training = false,
    IReadOnlyList<HeldTender>? Holds = null)
{
    /// <summary>A sale with nothing in it — no lines and no exchange sales — is not worth
    /// offering back, so such a cart leaves nothing stored rather than a row that can only
    /// regain nothing.</summary>
    public bool HasContent => Lines.Count > 0 || Exchange is not null;
}
