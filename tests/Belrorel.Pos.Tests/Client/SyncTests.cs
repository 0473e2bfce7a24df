/*
 * The till's background sync through its own classes on a temporary client.db made by
 * ClientDatabaseInitializer: SyncEngine drains the outbox, CatalogSyncService pulls the catalogue
 * and stock, and TillApiClient holds stored value. The server is a fake HttpMessageHandler behind
 * IHttpClientFactory, reached through the real TerminalCredentialHandler.
 */
using System.Net;
using System.Net.Http.Json;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Shifts;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Contracts.Inventory;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Sync;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Tax;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SyncStatus = Belrorel.Pos.Client.Windows.Sync.SyncStatus;

namespace Belrorel.Pos.Tests.Client;

/// <summary>
/// xUnit creates a new instance for each test and runs InitializeAsync before it and DisposeAsync
/// after it, so every test gets its own database file, fake server, status and terminal session.
/// </summary>
public sealed class SyncTests : IAsyncLifetime
{
    /// <summary>
    /// A fresh Guid in "N" format (32 hex digits, no hyphens) gives each test instance its own
    /// file, so tests never share outbox rows or cursors.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"sync-{Guid.NewGuid():N}.db");
    /// <summary>
    /// The same session is used by the fake server's credential handler, the sync engine and the
    /// catalogue service, so activating it once in InitializeAsync affects all of them.
    /// </summary>
    private readonly TerminalSession _terminal = new(new InMemorySecretStore());
    /// <summary>
    /// Handed to SyncEngine. The first two tests poll its State and read its counts, so it must be
    /// the same instance the engine writes to.
    /// </summary>
    private readonly SyncStatus _status = new();
    private readonly FakeServer _server;
    /// <summary>
    /// Assigned in InitializeAsync. Anything that resolves scopes before that would hit null.
    /// </summary>
    private ServiceProvider _provider = null!;

    /// <summary>
    /// Built here because a field initializer cannot read the instance field _terminal.
    /// </summary>
    public SyncTests() => _server = new FakeServer(_terminal);

    /// <summary>
    /// Each call opens an independent context on the same file, and the caller disposes it. The
    /// checks below therefore read what other contexts committed, not entities tracked earlier.
    /// </summary>
    private ClientDbContext Db() =>
        new(new DbContextOptionsBuilder<ClientDbContext>().UseSqlite($"Data Source={_path}").Options);

    /// <summary>
    /// The order matters: the schema and seed data exist before the provider hands out contexts,
    /// and the terminal is active before any request is sent.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using (var db = Db())
        {
            await ClientDatabaseInitializer.InitializeAsync(db, NullLogger.Instance);
            // The seeded demo merchant, location, terminal and employees are what the tests later
            // read with SingleAsync and WellKnownIds.
            await ClientSeedData.EnsureSeededAsync(db);
        }
        // Registers ClientDbContext on the same file, so scopes created by SyncEngine and
        // CatalogSyncService see the rows the tests write through Db().
        _provider = new ServiceCollection()
            .AddDbContext<ClientDbContext>(o => o.UseSqlite($"Data Source={_path}"))
            .BuildServiceProvider();
        // The credential "cred-1" reappears as "Bearer cred-1" on every request in the first test.
        _terminal.OnActivated("cred-1", WellKnownIds.DemoMerchant, WellKnownIds.DemoWindowsTerminal, SubscriptionState.Active);
    }

    public async Task DisposeAsync()
    {
        // Disposing the provider first closes its contexts. ClearAllPools then releases the pooled
        // SQLite connections that would otherwise keep the file open, so File.Delete can remove
        // it.
        await _provider.DisposeAsync();
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    /// <summary>
    /// Builds a POST outbox row whose payload encodes its type and sequence. For example,
    /// Row("Transaction", ..., 20) gives {"kind":"Transaction","n":20}, so each body can be matched
    /// back to its row. In the $$ raw string, single braces are literal and double braces
    /// interpolate. NextAttemptAt is set to now.
    /// </summary>
    private static OutboxEntry Row(string entityType, string endpoint, long sequence, int priority = 0,
        OutboxStatus status = OutboxStatus.Pending) => new()
    {
        Id = SyncOutboxId.New(),
        EntityType = entityType,
        EntityId = Ulid.NewUlid().ToByteArray(),
        Operation = "Create",
        Endpoint = endpoint,
        Method = "POST",
        Payload = $$"""{"kind":"{{entityType}}","n":{{sequence}}}""",
        IdempotencyKey = IdempotencyKey.New(),
        Status = status,
        CreatedAt = DateTimeOffset.UtcNow,
        NextAttemptAt = DateTimeOffset.UtcNow,
        Priority = priority,
        SequenceNumber = sequence,
    };

    /// <summary>
    /// Saves every row in one SaveChanges and returns them in argument order, so tests can pick
    /// rows by index as queued[0], queued[1] and so on.
    /// </summary>
    private async Task<List<OutboxEntry>> QueueAsync(params OutboxEntry[] rows)
    {
        await using var db = Db();
        db.OutboxEntries.AddRange(rows);
        await db.SaveChangesAsync();
        return rows.ToList();
    }

    /// <summary>Runs the engine until <paramref name="done"/> holds for the outbox, then stops it.</summary>
    private async Task<Dictionary<SyncOutboxId, OutboxEntry>> DrainUntilAsync(Func<Dictionary<SyncOutboxId, OutboxEntry>, bool> done)
    {
        // A new engine is built on each call. It gets its scopes from the provider and its HTTP
        // clients from the fake server, so all traffic is recorded in Seen.
        var engine = new SyncEngine(_provider.GetRequiredService<IServiceScopeFactory>(), _server, _terminal,
            new OutboxSignal(), _status, NullLogger<SyncEngine>.Instance);
        await engine.StartAsync(CancellationToken.None);
        try
        {
            // The Delay sits in the loop's increment, so the first check runs at once and later
            // checks run about every 50 ms, for up to 15 seconds.
            for (var deadline = DateTime.UtcNow.AddSeconds(15); ; await Task.Delay(50))
            {
                // A new untracked read on each pass, so rows the engine updated in its own
                // contexts show their latest status.
                await using var db = Db();
                var rows = await db.OutboxEntries.AsNoTracking().ToDictionaryAsync(e => e.Id);
                if (done(rows))
                {
                    return rows;
                }
                // Once the deadline passes this throws. The finally block still stops the engine,
                // so a failed test does not leave the background loop running while the file is
                // deleted.
                Assert.True(DateTime.UtcNow < deadline, "the outbox did not reach the expected state");
            }
        }
        finally
        {
            // The engine is stopped whether the condition was met or the assertion threw.
            await engine.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// A shift with one cash event, an audit event and three hand-queued rows all have to be sent.
    /// The expected order is shift, shift, transaction, refund, audit, e-mail: six requests for six
    /// rows.
    /// </summary>
    [Fact]
    public async Task Queued_sale_refund_shift_and_audit_reach_the_server_with_their_keys_and_turn_synced()
    {
        var session = new SessionState();
        await using (var db = Db())
        {
            // SingleAsync relies on the seed having exactly one merchant, location and terminal.
            session.SetTerminalContext(await db.Merchants.SingleAsync(), await db.Locations.SingleAsync(), await db.Terminals.SingleAsync());
            session.SignIn(await db.Employees.SingleAsync(e => e.Id == WellKnownIds.DemoCashier));
            var shifts = new ShiftService(db, session);
            // Amounts are in minor units: the float of 10000 is later sent as OpeningFloatMinor
            // 10000.
            var shift = await shifts.OpenShiftAsync(Money.Usd(10000), "float");
            // A pay-out of 500 is expected on the wire as AmountMinor -500, with the approver's id
            // as ApprovedByEmployeeId.
            await shifts.RecordCashEventAsync(shift, CashEventType.PayOut, Money.Usd(500), "milk", approvedBy: WellKnownIds.DemoOwner);
        }
        // The audit log takes the Db method itself as a context factory. Record reports success as
        // a bool.
        Assert.True(new TillAuditLog(Db, session).Record(AuditEventTypes.DrawerNoSale, WellKnownIds.DemoCashier, reason: "change"));
        var queued = await QueueAsync(
            Row("ReceiptEmail", "/api/v1/receipts/email", 10, priority: -1),
            Row("Transaction", "/api/v1/transactions", 20),
            // Left InProgress by a stopped process: it goes back to Pending at start.
            Row("Refund", "/api/v1/refunds", 21, status: OutboxStatus.InProgress));

        // The round is done only when every row is Synced and the indicator has also reached
        // OnlineSynced. The indicator may change after the last row does.
        var rows = await DrainUntilAsync(r => r.Values.All(e => e.Status == OutboxStatus.Synced)
                                              && _status.State == SyncIndicatorState.OnlineSynced);

        Assert.All(rows.Values, e => Assert.NotNull(e.SyncedAt));
        var seen = _server.Seen;
        Assert.All(seen, s => Assert.Equal("Bearer cred-1", s.Authorization));
        foreach (var row in rows.Values)
        {
            // Assert.Single fails if a row was sent twice or under another key. Each row's key
            // must match exactly one recorded request.
            var sent = Assert.Single(seen, s => s.Key == row.IdempotencyKey.ToString());
            // Each request must carry the row's endpoint and payload exactly as stored.
            Assert.Equal((row.Endpoint, row.Payload), (sent.Path, sent.Body));
        }
        // Priority first (the e-mail's -1 goes last), then sequence; the audit batch was queued by
        // the round itself.
        Assert.Equal(["/api/v1/shifts", "/api/v1/shifts", "/api/v1/transactions", "/api/v1/refunds", "/api/v1/audit-events", "/api/v1/receipts/email"],
            seen.Select(s => s.Path));
        // seen[1] is the second shift request, the one carrying the cash events. It is read back
        // with the outbox's own JSON options.
        var shiftUpdate = System.Text.Json.JsonSerializer.Deserialize<ShiftSyncRequest>(seen[1].Body, OutboxJson.Options)!;
        var payOut = Assert.Single(shiftUpdate.CashEvents);
        Assert.Equal(("PayOut", -500L, WellKnownIds.DemoOwner.ToString()), (payOut.EventType, payOut.AmountMinor, payOut.ApprovedByEmployeeId));
        Assert.Equal(10000, shiftUpdate.OpeningFloatMinor);
        // seen[4] is the audit batch. It must contain the recorded no-sale event.
        Assert.Contains("drawer.no_sale", seen[4].Body);
        // 3 queued rows plus 3 added during the test (two shift rows and the audit batch) give 6.
        Assert.Equal(queued.Count + 3, rows.Count);
    }

    [Fact]
    public async Task A_server_error_retries_later_a_refusal_dead_letters_and_a_403_stops_the_round()
    {
        // Transactions get a 500 and refunds a 422 with an error body. Every other path gets a 403
        // with subscription_inactive.
        _server.Answer = (path, _) => path switch
        {
            "/api/v1/transactions" => new HttpResponseMessage(HttpStatusCode.InternalServerError),
            "/api/v1/refunds" => new HttpResponseMessage(HttpStatusCode.UnprocessableEntity)
            {
                Content = JsonContent.Create(new { error = "refund_exceeds_sale", detail = "Only 2 left to refund." }),
            },
            _ => new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = JsonContent.Create(new { error = "subscription_inactive" }) },
        };
        // All four rows share priority 0, so they go in sequence order 1 to 4.
        var queued = await QueueAsync(
            Row("Transaction", "/api/v1/transactions", 1),
            Row("Refund", "/api/v1/refunds", 2),
            Row("Customer", "/api/v1/customers", 3),
            Row("Shift", "/api/v1/shifts", 4));

        // Taken before draining so the retry time of the failed sale can be checked against it.
        var before = DateTimeOffset.UtcNow;
        // Waits until the customer row (queued[2]) has recorded its 403 and the indicator shows
        // DeadLetter.
        var rows = await DrainUntilAsync(r => r[queued[2].Id].LastErrorCode is not null
                                              && _status.State == SyncIndicatorState.DeadLetter);

        var sale = rows[queued[0].Id];
        // A 500 leaves the row Failed, with one server error and the text "HTTP 500".
        Assert.Equal((OutboxStatus.Failed, 1, "HTTP 500"), (sale.Status, sale.ServerErrorCount, sale.LastError));
        // The next attempt is pushed more than 4 seconds past the start of the drain.
        Assert.True(sale.NextAttemptAt > before.AddSeconds(4));
        var refund = rows[queued[1].Id];
        // A 422 dead-letters the row and stores the error code and detail from the response body.
        Assert.Equal((OutboxStatus.DeadLetter, "refund_exceeds_sale", "Only 2 left to refund."), (refund.Status, refund.LastErrorCode, refund.LastError));
        // The 403 leaves its row pending and ends the round before the next row; the credential
        // handler has already marked the subscription inactive.
        Assert.Equal((OutboxStatus.Pending, "subscription_inactive"), (rows[queued[2].Id].Status, rows[queued[2].Id].LastErrorCode));
        // The shift row comes after the 403, so it is never tried: AttemptCount stays 0.
        Assert.Equal((OutboxStatus.Pending, 0), (rows[queued[3].Id].Status, rows[queued[3].Id].AttemptCount));
        Assert.True(_terminal.SalesBlocked);
        // PendingCount of 3 covers the failed sale plus the two pending rows. Only the refund
        // counts as dead-lettered.
        Assert.Equal((3, 1), (_status.PendingCount, _status.DeadLetterCount));
    }

    [Fact]
    public async Task A_snapshot_then_delta_pages_fill_the_catalogue_taxes_quick_keys_and_stock_and_move_the_cursor()
    {
        var now = DateTimeOffset.UtcNow;
        var (categoryId, rateId, classId, productId, variantId) = (CategoryId.New(), TaxRateId.New(), TaxClassId.New(), ProductId.New(), ProductVariantId.New());
        var barcodeId = ProductBarcodeId.New().ToString();
        // An open-price product with a minimum of 300. The assertions expect this minimum in
        // OpenPriceProducts.
        var product = new ProductSnapshot
        {
            Id = productId.ToString(), Name = "Flat white", Sku = "FW", BasePriceMinor = 400, Currency = "USD", Type = "Physical",
            IsActive = true, TaxClassId = classId.ToString(), CategoryId = categoryId.ToString(), IsOpenPrice = true,
            OpenPriceMinMinor = 300, UpdatedAt = now,
        };
        var variant = new ProductVariantSnapshot { Id = variantId.ToString(), ProductId = productId.ToString(), Sku = "FW-1", Currency = "USD", IsActive = true, UpdatedAt = now };
        // Builds a one-page layout for a location. Two are sent, and only the demo location's
        // "Counter" page is expected to be stored.
        QuickKeyLayoutSnapshot Layout(LocationId location, string page) => new()
        {
            LocationId = location.ToString(), Columns = 5, Rows = 4,
            Pages = [new QuickKeyPageSnapshot { Id = page, Name = page, Position = 0, Keys = [new QuickKeySnapshot { Id = "k1", Slot = 0, ProductId = productId.ToString(), Color = "teal", ColorHex = "#0D9488" }] }],
        };
        // Makes a change with no snapshot; `with` attaches one. The bare changes on the third page
        // are expected to delete the tax rate and deactivate the variant.
        CatalogChange Change(CatalogEntityType type, string id) => new() { Type = type.ToString(), EntityId = id, OccurredAt = now };
        // Pages are dequeued in request order. The first run uses page "10". The second run uses
        // "11" and then "12", because "11" has HasMore true.
        var pages = new Queue<CatalogSyncResponse>([
            new()
            {
                Cursor = "10", HasMore = false,
                // The product comes before its category and tax class: the page is checked whole.
                Changes =
                [
                    Change(CatalogEntityType.Product, product.Id) with { Product = product },
                    Change(CatalogEntityType.ProductVariant, variant.Id) with { Variant = variant },
                    Change(CatalogEntityType.Category, categoryId.ToString()) with { Category = new CategorySnapshot { Id = categoryId.ToString(), Name = "Coffee", ColorHex = "#6B7280", IsActive = true, UpdatedAt = now } },
                    Change(CatalogEntityType.TaxClass, classId.ToString()) with { TaxClass = new TaxClassSnapshot { Id = classId.ToString(), Name = "Food", IsDefault = true, RateIds = [rateId.ToString()], UpdatedAt = now } },
                    Change(CatalogEntityType.TaxRate, rateId.ToString()) with { TaxRate = new TaxRateSnapshot { Id = rateId.ToString(), Name = "State", RateBasisPoints = 825, Jurisdiction = "TX", EffectiveFrom = now.AddDays(-1), UpdatedAt = now } },
                    Change(CatalogEntityType.ProductBarcode, barcodeId) with { Barcode = new BarcodeSnapshot { Id = barcodeId, VariantId = variant.Id, Barcode = "4006381333931", Symbology = "Ean13" } },
                    Change(CatalogEntityType.QuickKeys, "layout") with { QuickKeys = Layout(WellKnownIds.DemoLocation, "Counter") },
                    Change(CatalogEntityType.QuickKeys, "other") with { QuickKeys = Layout(LocationId.New(), "Elsewhere") },
                    Change(CatalogEntityType.StoreSettings, "store") with { Store = new StoreSnapshot { MerchantId = WellKnownIds.DemoMerchant.ToString(), MerchantName = "Demo Cafe", Currency = "USD", LocationId = WellKnownIds.DemoLocation.ToString(), LocationName = "Harbour St", City = "Austin", CountryCode = "US", TimeZone = "America/Chicago", UpdatedAt = now } },
                ],
            },
            new() { Cursor = "11", HasMore = true, Changes = [Change(CatalogEntityType.Product, product.Id) with { Product = product with { BasePriceMinor = 450, IsOpenPrice = false } }] },
            new() { Cursor = "12", HasMore = false, Changes = [Change(CatalogEntityType.TaxRate, rateId.ToString()), Change(CatalogEntityType.ProductVariant, variant.Id)] },
        ]);
        var stock = 7;
        // Stock requests always answer 7. Any other path dequeues the next page, so an extra
        // catalogue request would make Dequeue throw on the empty queue.
        _server.Answer = (path, _) => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = path == "/api/v1/inventory/levels"
                ? JsonContent.Create(new StockLevelsResponse { LocationId = WellKnownIds.DemoLocation.ToString(), Levels = [new StockLevelDto { VariantId = variant.Id, OnHand = stock }] })
                : JsonContent.Create(pages.Dequeue()),
        };
        // Filled by the sync from the stored tax data. The test reads it back through RulesFor.
        var taxRates = new LocalTaxRates();
        var sync = new CatalogSyncService(_provider.GetRequiredService<IServiceScopeFactory>(), new CatalogApiClient(_server), _terminal, taxRates, NullLogger<CatalogSyncService>.Instance);
        var phases = new List<CatalogSyncPhase>();
        sync.ProgressChanged += (_, p) => phases.Add(p.Phase);

        await sync.RunOnceAsync(CancellationToken.None);

        // The expected phases of the first run, which starts from no cursor.
        Assert.Equal([CatalogSyncPhase.Snapshotting, CatalogSyncPhase.Applied, CatalogSyncPhase.Applied, CatalogSyncPhase.Idle], phases);
        // One rule at 825 basis points, that is 8.25%, from the snapshot's "State" rate.
        Assert.Equal(825, Assert.Single(taxRates.RulesFor(null)).BasisPoints);
        await using (var db = Db())
        {
            var saved = await db.Products.AsNoTracking().SingleAsync(p => p.Id == productId);
            // The price and links come from the snapshot, even though the product change came
            // before its category and tax class on the page.
            Assert.Equal((Money.Usd(400), categoryId, (TaxClassId?)classId), (saved.BasePrice, saved.CategoryId!.Value, saved.TaxClassId));
            Assert.Equal(300, (await db.OpenPriceProducts.SingleAsync()).MinMinor);
            Assert.Equal(variantId, (await db.Set<ProductBarcode>().SingleAsync(b => b.Barcode == "4006381333931")).VariantId);
            Assert.Equal("Counter", QuickKeys.Parse((await TillSetting.GetAsync(db, TillSetting.QuickKeyLayout))!)!.Pages.Single().Name);
            var location = await db.Locations.SingleAsync();
            Assert.Equal(("Harbour St", "Austin"), (location.Name, location.City));
            // OnHand 7 comes from the stock-levels answer, not from the catalogue page.
            Assert.Equal(7, (await db.StockLevels.SingleAsync()).OnHand);
            // The cursor takes the page's Cursor "10".
            Assert.Equal(10, (await db.CatalogSyncCursors.SingleAsync()).Sequence);
            Assert.NotNull(await TillSetting.GetTimeAsync(db, TillSetting.CatalogSyncedAt));
        }

        phases.Clear();
        // The second run has a stored cursor, so it fetches deltas instead of a snapshot.
        await sync.RunOnceAsync(CancellationToken.None);

        // Seen[^3] and Seen[^2] are the two delta requests, each asking from the cursor before it.
        // One more request follows them.
        Assert.Contains("since=10&", _server.Seen[^3].Query);
        Assert.Contains("since=11&", _server.Seen[^2].Query);
        Assert.Equal([CatalogSyncPhase.FetchingDelta, CatalogSyncPhase.Applied, CatalogSyncPhase.FetchingDelta, CatalogSyncPhase.Applied, CatalogSyncPhase.Idle], phases);
        // With the rate deleted, the tax class has no rules left.
        Assert.Empty(taxRates.RulesFor(classId));
        await using (var db = Db())
        {
            // The delta from page "11" raised the price to 450 and turned open price off, which
            // removes the open-price row.
            Assert.Equal(Money.Usd(450), (await db.Products.AsNoTracking().SingleAsync()).BasePrice);
            Assert.Empty(db.OpenPriceProducts);
            Assert.False((await db.ProductVariants.AsNoTracking().SingleAsync()).IsActive);
            Assert.Empty(db.Set<TaxRate>());
            // The cursor ends at the last page's "12".
            Assert.Equal(12, (await db.CatalogSyncCursors.SingleAsync()).Sequence);
        }
    }

    [Fact]
    public async Task A_gift_card_hold_a_refused_hold_and_a_failed_server_come_back_as_their_results()
    {
        // Gift-card holds succeed. Store-credit holds get a 409 with availableMinor 250. Anything
        // else, including the balance lookup, gets a 503.
        _server.Answer = (path, _) => path switch
        {
            "/api/v1/gift-cards/holds" => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new TenderHold("hold_1", HeldTender.GiftCard, "gc_1", "4321", null, 1200, 5000, 3800, "USD", DateTimeOffset.UtcNow.AddMinutes(15))),
            },
            "/api/v1/store-credit/holds" => new HttpResponseMessage(HttpStatusCode.Conflict)
            {
                Content = JsonContent.Create(new { error = "insufficient_balance", detail = "Not enough credit.", availableMinor = 250 }),
            },
            _ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
        };
        var api = new TillApiClient(_server);
        var key = IdempotencyKey.New();
        var (merchant, location, terminal, employee) = (WellKnownIds.DemoMerchant.ToString(), WellKnownIds.DemoLocation.ToString(),
            WellKnownIds.DemoWindowsTerminal.ToString(), WellKnownIds.DemoCashier.ToString());

        var held = await api.HoldGiftCardAsync(new GiftCardHoldRequest(merchant, location, terminal, employee, "GIFT1234", 1200, "USD"), key, CancellationToken.None);
        var refused = await api.HoldStoreCreditAsync(new StoreCreditHoldRequest(merchant, location, terminal, employee, CustomerId.New().ToString(), 900, "USD"), IdempotencyKey.New(), CancellationToken.None);
        var lookup = await api.LookupGiftCardAsync("GIFT1234", CancellationToken.None);

        // A 200 gives an Ok result wrapping the hold from the body, with HoldId and the 3800
        // amount read from it unchanged.
        var hold = Assert.IsType<TillApiResult<TenderHold>.Ok>(held).Value;
        Assert.Equal(("hold_1", 3800L), (hold.HoldId, hold.AvailableAfterMinor));
        var sent = _server.Seen[0];
        // The caller's idempotency key is sent as the Idempotency-Key header.
        Assert.Equal(key.ToString(), sent.Key);
        // The request body uses camelCase names.
        Assert.Contains("\"code\":\"GIFT1234\"", sent.Body);
        Assert.Contains("\"amountMinor\":1200", sent.Body);
        // A 409 becomes Refused, carrying the status, the error code and the availableMinor of 250
        // from the body.
        Assert.Equal(new TillApiResult<TenderHold>.Refused(409, "insufficient_balance", 250), refused);
        // Explain turns 250 minor units into "$2.50".
        Assert.Equal("Only $2.50 is available.", StoredValueTenders.Explain(refused, "store credit"));
        // A 503 comes back as NoAnswer rather than as a refusal.
        Assert.IsType<TillApiResult<GiftCardBalance>.NoAnswer>(lookup);
    }

    /// <summary>
    /// The server side of the named client: every request is recorded, and <see cref="Answer"/>
    /// (by default 200 with an empty object) answers it.
    /// </summary>
    private sealed class FakeServer(TerminalSession terminal) : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// One recorded request: the path, the raw query string, the Idempotency-Key header or
        /// null, the Authorization header or null, and the body text.
        /// </summary>
        public sealed record Request(string Path, string Query, string? Key, string? Authorization, string Body);

        /// <summary>
        /// Locked on every access because the engine sends from its own background work while the
        /// test reads Seen.
        /// </summary>
        private readonly List<Request> _seen = [];

        public Func<string, string, HttpResponseMessage> Answer { get; set; } =
            (_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { }) };

        /// <summary>
        /// Returns a copy taken under the lock, so callers can index or enumerate it while new
        /// requests are still arriving.
        /// </summary>
        public IReadOnlyList<Request> Seen { get { lock (_seen) return _seen.ToList(); } }

        /// <summary>
        /// The client name is ignored. Every client puts the real TerminalCredentialHandler in
        /// front of this handler, so the Authorization header and the reaction to a 403 come from
        /// that handler. With disposeHandler false, disposing a client leaves the shared handler
        /// usable.
        /// </summary>
        public HttpClient CreateClient(string name) =>
            new(new TerminalCredentialHandler(terminal) { InnerHandler = this }, disposeHandler: false)
            {
                // Nothing listens at this address, since this handler answers every request. Only
                // the path and query reach Answer and Seen.
                BaseAddress = new Uri("https://127.0.0.1:5443/"),
            };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before answering. A request with no content is recorded with an
            // empty body.
            var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
            var path = request.RequestUri!.AbsolutePath;
            lock (_seen)
            {
                // Single throws if a request carries more than one Idempotency-Key value.
                _seen.Add(new Request(path, request.RequestUri.Query,
                    request.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.Single() : null,
                    request.Headers.Authorization?.ToString(), body));
            }
            // Answer runs outside the lock and gets the path and body. Tests replace it to choose
            // each response.
            return Answer(path, body);
        }
    }
}
