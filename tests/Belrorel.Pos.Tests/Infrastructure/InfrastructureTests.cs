/*
 * Runs the persistence layer against a real PostgreSQL server. Each test gets a throwaway database
 * from TestDb, usually already migrated, and most seed it through Seed.AddAsync. Writes go through
 * one PosDbContext and reads through a fresh one, so the assertions see what PostgreSQL stored
 * rather than entities still held by a change tracker. The helpers at the end build the merchants,
 * products, sales and refunds the tests save. Their money totals and snapshots are fixed, because
 * only ids, quantities and restock flags matter to the assertions.
 */
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.GiftCards;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Infrastructure;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using InventoryRow = Belrorel.Pos.Domain.Inventory.Inventory;

namespace Belrorel.Pos.Tests.Infrastructure;

// AddInfrastructure, the PostgreSQL migrations, InventoryAdjuster, DbErrorClassifier and the
// storage conventions, all against a real PostgreSQL (POS_TEST_PG, set by test.sh). Each test makes its own database.
public class InfrastructureTests
{
    /// <summary>
    /// One fixed UTC instant is stamped on every seeded row, sale and refund, so recorded times can
    /// be compared by plain equality.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The database is left unmigrated so the test drives every step from an empty schema up and
    /// back down again.
    /// </summary>
    [Fact]
    public async Task Migrations_build_todays_model_on_an_empty_database_and_take_it_down_again()
    {
        await using var pg = await TestDb.CreateAsync(migrate: false);
        await using var db = pg.Context();
        // These are the migration ids in the order EF Core applies them; a new migration has to be
        // appended here.
        string[] all = ["20261210183051_InitialPostgres", "20261211005008_MerchantStripeAccounts"];
        Assert.Equal(all, db.Database.GetMigrations());
        // False only while the model snapshot matches the current model, so a model change without
        // a matching migration fails here.
        Assert.False(db.Database.HasPendingModelChanges());

        await db.Database.MigrateAsync();
        Assert.Equal(all, await db.Database.GetAppliedMigrationsAsync());
        var modelTables = db.Model.GetEntityTypes().Select(e => e.GetTableName()).OfType<string>().ToHashSet();
        // The public schema must hold exactly the model's tables plus EF Core's history table,
        // with no table missing or left over.
        Assert.Equal(modelTables.Append("__EFMigrationsHistory").Order(), (await Tables(db)).Order());

        var migrator = db.GetService<IMigrator>();
        // Migrating to the first migration runs the later migration's Down, which removes its
        // table and leaves the first migration's tables such as GiftCards.
        await migrator.MigrateAsync("InitialPostgres");
        Assert.DoesNotContain("MerchantStripeAccounts", await Tables(db));
        Assert.Contains("GiftCards", await Tables(db));
        // InitialDatabase reverts every migration; the history table itself stays, so it is the
        // only table left.
        await migrator.MigrateAsync(Migration.InitialDatabase);
        Assert.Equal(["__EFMigrationsHistory"], await Tables(db));
    }

    [Fact]
    public async Task AddInfrastructure_picks_npgsql_then_in_memory_when_allowed_and_throws_otherwise()
    {
        // The database is created but not migrated; the context resolved from DI migrates it
        // below, which proves that context points at this database.
        await using var pg = await TestDb.CreateAsync(migrate: false);
        var merchant = NewMerchant();
        using (var services = Services(pg.ConnectionString, allowInMemory: false))
        {
            using (var scope = services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
                Assert.True(db.Database.IsNpgsql());
                await db.Database.MigrateAsync();
                db.Merchants.Add(merchant);
                await db.SaveChangesAsync();
            }
            // A new scope resolves a new context, so this read goes to PostgreSQL instead of
            // returning the merchant tracked in the first scope.
            using (var scope = services.CreateScope())
                Assert.Equal("Shop", (await scope.ServiceProvider.GetRequiredService<PosDbContext>().Merchants.SingleAsync(m => m.Id == merchant.Id)).Name);
        }

        // A whitespace-only connection string is treated like a missing one, and with in-memory
        // allowed the in-memory provider is chosen.
        using (var services = Services("  ", allowInMemory: true))
        using (var scope = services.CreateScope())
            Assert.True(scope.ServiceProvider.GetRequiredService<PosDbContext>().Database.IsInMemory());

        // With no connection string and in-memory not allowed, building the services fails before
        // any context is resolved.
        Assert.Throws<InvalidOperationException>(() => Services(null, allowInMemory: false));
    }

    [Fact]
    public async Task InventoryAdjuster_moves_stock_for_a_sale_a_restocking_refund_an_adjustment_and_a_count()
    {
        await using var pg = await TestDb.CreateAsync();
        var s = await Seed.AddAsync(pg);
        // The tracked product has two variants and the untracked product has one.
        var (tracked, v1, v2) = (ProductId.New(), ProductVariantId.New(), ProductVariantId.New());
        var (untracked, v3) = (ProductId.New(), ProductVariantId.New());
        await using (var db = pg.Context())
        {
            db.Products.Add(NewProduct(s, tracked, true, v1, v2));
            db.Products.Add(NewProduct(s, untracked, false, v3));
            // Only v1 starts with stock (5); v2 has no inventory row at all.
            db.Inventory.Add(new InventoryRow { Id = InventoryId.New(), LocationId = s.Location, VariantId = v1, QuantityOnHand = 5 });
            await db.SaveChangesAsync();
        }

        // Two lines of v1 chain on one row; v2 has no row yet and goes below zero; v3's product tracks nothing.
        var sale = NewSale(s, (tracked, v1, 2), (tracked, v1, 1), (tracked, v2, 1), (untracked, v3, 4));
        await using (var db = pg.Context())
        {
            db.Transactions.Add(sale);
            // The adjuster stages its rows and movements on the same context as the sale, so the
            // single SaveChangesAsync below commits all of them together.
            await InventoryAdjuster.ApplySaleAsync(sale, db, default);
            await db.SaveChangesAsync();
        }
        await using (var db = pg.Context())
        {
            // The two v1 lines take 2 and then 1 from the 5 on hand, leaving 2.
            Assert.Equal(2, (await Row(db, s, v1)).QuantityOnHand);
            // A row is created for v2 at zero and the sale takes it to -1, so stock may go
            // negative.
            Assert.Equal(-1, (await Row(db, s, v2)).QuantityOnHand);
            // The untracked product gets neither an inventory row nor a movement.
            Assert.Null(await db.Inventory.SingleOrDefaultAsync(i => i.VariantId == v3));
            var moves = await db.StockMovements.Where(m => m.VariantId == v1).OrderBy(m => m.QuantityBefore).ToListAsync();
            // Ordered by QuantityBefore, the second line (5 → 3 → 2) comes first: its before value
            // is the first line's after value, so the adjuster works from the pending row rather
            // than rereading the database.
            Assert.Equal([(3, -1, 2), (5, -2, 3)], moves.Select(m => (m.QuantityBefore, m.QuantityChange, m.QuantityAfter)));
            // Every sale movement records the sale id, no refund id, the sale's employee and T0.
            Assert.All(moves, m => Assert.Equal((StockMovementType.Sale, sale.Id, (RefundId?)null, s.Employee, T0),
                (m.MovementType, m.RelatedTransactionId!.Value, m.RelatedRefundId, m.RecordedByEmployeeId!.Value, m.RecordedAt)));
        }

        // Only the restocked refund line returns stock.
        var refund = NewRefund(s, (tracked, v1, 1, true), (tracked, v2, 3, false));
        await using (var db = pg.Context())
        {
            db.Refunds.Add(refund);
            await InventoryAdjuster.ApplyRefundAsync(refund, db, default);
            await db.SaveChangesAsync();
        }
        await using (var db = pg.Context())
        {
            // The restocked unit brings v1 from 2 back to 3.
            Assert.Equal(3, (await Row(db, s, v1)).QuantityOnHand);
            Assert.Equal(-1, (await Row(db, s, v2)).QuantityOnHand);
            // SingleAsync also proves that the unrestocked v2 line wrote no movement.
            var back = await db.StockMovements.SingleAsync(m => m.MovementType == StockMovementType.Refund);
            // The refund movement points at the refund and not at any transaction.
            Assert.Equal((v1, 1, 2, 3, refund.Id, (TransactionId?)null), (back.VariantId, back.QuantityChange, back.QuantityBefore, back.QuantityAfter, back.RelatedRefundId!.Value, back.RelatedTransactionId));
        }

        var later = T0.AddHours(1);
        await using (var db = pg.Context())
        {
            // A receipt adds 10 to the 3 on hand, giving 13.
            var adjusted = await InventoryAdjuster.AdjustAsync(db, s.Location, v1, 10, StockMovementType.Receipt, s.Employee, "delivery", later, default);
            Assert.Equal(13, adjusted.QuantityOnHand);
            // A count sets an absolute quantity: 11 on hand against 13 expected is recorded as a
            // change of -2.
            var counted = await InventoryAdjuster.CountAsync(db, s.Location, v1, 11, s.Employee, "shelf count", later, default);
            // Both calls run before any save and return the same tracked row, so the count sees
            // the receipt's pending 13.
            Assert.Same(adjusted, counted);
            await db.SaveChangesAsync();
        }
        await using (var db = pg.Context())
        {
            var row = await Row(db, s, v1);
            // Only the count stamps LastCountedAt, with the time it was given.
            Assert.Equal((11, later), (row.QuantityOnHand, row.LastCountedAt!.Value));
            var moves = await db.StockMovements.Where(m => m.RecordedAt == later).OrderBy(m => m.MovementType).ToListAsync();
            Assert.Equal([(StockMovementType.Receipt, 10, 13, "delivery"), (StockMovementType.Count, -2, 11, "shelf count")],
                moves.Select(m => (m.MovementType, m.QuantityChange, m.QuantityAfter, m.Reason!)));
        }
    }

    [Fact]
    public async Task InventoryAdjuster_retries_a_save_that_lost_a_race_and_gives_up_after_three_attempts()
    {
        await using var pg = await TestDb.CreateAsync();
        var s = await Seed.AddAsync(pg);
        var (v1, v2) = (ProductVariantId.New(), ProductVariantId.New());
        await using (var db = pg.Context())
        {
            db.Inventory.Add(new InventoryRow { Id = InventoryId.New(), LocationId = s.Location, VariantId = v1, QuantityOnHand = 5 });
            await db.SaveChangesAsync();
        }
        // Stands in for a second till: on its own context it creates or bumps the row and commits
        // between this test's read and its save.
        async Task OtherTill(ProductVariantId variant, int change)
        {
            await using var other = pg.Context();
            var row = await other.Inventory.SingleOrDefaultAsync(i => i.VariantId == variant);
            if (row is null) other.Inventory.Add(new InventoryRow { Id = InventoryId.New(), LocationId = s.Location, VariantId = variant, QuantityOnHand = change });
            else row.QuantityOnHand += change;
            await other.SaveChangesAsync();
        }

        // A stale row version (xmin) and a row another writer created first are both retried on a fresh read.
        foreach (var variant in new[] { v1, v2 })
        {
            await using var db = pg.Context();
            var attempts = 0;
            // The delegate is run again on each retry, so all of its reads and staged changes must
            // happen inside it.
            await InventoryAdjuster.SaveWithConcurrencyRetryAsync(db, async () =>
            {
                await InventoryAdjuster.AdjustAsync(db, s.Location, variant, 1, StockMovementType.Adjustment, s.Employee, "race", T0, default);
                // Only the first attempt is interfered with, so the second attempt saves and
                // exactly two attempts are made.
                if (++attempts == 1) await OtherTill(variant, 10);
            }, default);
            Assert.Equal(2, attempts);
        }
        await using (var db = pg.Context())
        {
            // v1: 5, plus 10 from the other till, plus 1 from the retried adjustment gives 16. v2:
            // the other till creates the row at 10, and the retry adds 1 to give 11.
            Assert.Equal(16, (await Row(db, s, v1)).QuantityOnHand);
            Assert.Equal(11, (await Row(db, s, v2)).QuantityOnHand);
            var moves = await db.StockMovements.OrderByDescending(m => m.QuantityAfter).ToListAsync();
            // Only two movements exist, both taken from the fresh read, so a failed attempt leaves
            // no movement behind.
            Assert.Equal([(15, 16), (10, 11)], moves.Select(m => (m.QuantityBefore, m.QuantityAfter)));
        }

        await using (var db = pg.Context())
        {
            var attempts = 0;
            // Every attempt loses the race here, so the retry loop stops and rethrows the
            // concurrency exception.
            await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => InventoryAdjuster.SaveWithConcurrencyRetryAsync(db, async () =>
            {
                attempts++;
                await InventoryAdjuster.AdjustAsync(db, s.Location, v1, 1, StockMovementType.Adjustment, s.Employee, null, T0, default);
                await OtherTill(v1, 1);
            }, default));
            // The loop stops after exactly MaxSaveAttempts runs of the delegate, no more and no
            // fewer.
            Assert.Equal(InventoryAdjuster.MaxSaveAttempts, attempts);
        }
    }

    [Fact]
    public async Task DbErrorClassifier_names_real_postgres_unique_and_foreign_key_violations()
    {
        await using var pg = await TestDb.CreateAsync();
        var s = await Seed.AddAsync(pg);
        var variant = ProductVariantId.New();
        // ThrowsAnyAsync accepts DbUpdateException or any subtype, and the caught exception is
        // what the classifier is given.
        async Task<DbErrorKind> Fail(Action<PosDbContext> add)
        {
            await using var db = pg.Context();
            add(db);
            return DbErrorClassifier.Classify(await Assert.ThrowsAnyAsync<DbUpdateException>(() => db.SaveChangesAsync()));
        }
        // Each call builds a new row with the same location and variant, so two of them clash on
        // those columns.
        InventoryRow Stock() => new() { Id = InventoryId.New(), LocationId = s.Location, VariantId = variant };

        Assert.Equal(DbErrorKind.UniqueViolation, await Fail(db => db.Inventory.AddRange(Stock(), Stock())));
        // The location references a merchant that was never saved, so the insert breaks a foreign
        // key.
        Assert.Equal(DbErrorKind.ForeignKeyViolation, await Fail(db => db.Locations.Add(
            new Location { Id = LocationId.New(), MerchantId = MerchantId.New(), Name = "Nowhere", CreatedAt = T0 })));
        // Any other SQLSTATE (here 22001, a value too long for its column) is Other.
        Assert.Equal(DbErrorKind.Other, await Fail(db => db.Merchants.Add(
            new Merchant { Id = MerchantId.New(), Name = "Long", BelrorelAccountId = new string('x', 65), CreatedAt = T0 })));
    }

    [Fact]
    public async Task Conventions_round_trip_money_ids_idempotency_keys_and_microsecond_utc_times()
    {
        await using var pg = await TestDb.CreateAsync();
        var s = await Seed.AddAsync(pg);
        var sale = NewSale(s);
        // The time is 14:30:15 at +02:00 with 1,234,567 extra ticks, that is 0.1234567 s.
        var local = new DateTimeOffset(2026, 3, 1, 14, 30, 15, TimeSpan.FromHours(2)).AddTicks(1_234_567);
        sale.ServerRecordedAt = local;
        await using (var db = pg.Context())
        {
            db.Transactions.Add(sale);
            await db.SaveChangesAsync();
        }

        await using (var db = pg.Context())
        {
            // Filtering on the id and the idempotency key checks that their conversions also work
            // inside SQL WHERE clauses.
            var back = await db.Transactions.SingleAsync(t => t.Id == sale.Id && t.IdempotencyKey == sale.IdempotencyKey);
            Assert.Equal((Money.Usd(1234), sale.IdempotencyKey, s.Location), (back.Total, back.IdempotencyKey, back.LocationId));
            // PostgreSQL keeps microseconds, so the last tick digit is dropped (1,234,567 becomes
            // 1,234,560), and the time comes back in UTC: 14:30 at +02:00 becomes 12:30 at +00:00.
            var utc = new DateTimeOffset(2026, 3, 1, 12, 30, 15, TimeSpan.Zero).AddTicks(1_234_560);
            Assert.Equal((utc.Ticks, TimeSpan.Zero), (back.ServerRecordedAt!.Value.UtcTicks, back.ServerRecordedAt.Value.Offset));

            // Stored as minor units in a bigint, the id as the Ulid's 16 bytes, the key as its text.
            var raw = await db.Database.SqlQuery<Raw>($"""SELECT "Total", "Id", "IdempotencyKey" FROM "Transactions" """).SingleAsync();
            Assert.Equal((1234L, sale.IdempotencyKey.ToString()), (raw.Total, raw.IdempotencyKey));
            Assert.Equal(sale.Id.Value.ToByteArray(), raw.Id);
        }
    }

    [Fact]
    public async Task A_gift_card_saves_with_its_issuing_employee()
    {
        await using var pg = await TestDb.CreateAsync();
        var s = await Seed.AddAsync(pg);
        var card = new GiftCard
        {
            Id = GiftCardId.New(), MerchantId = s.Merchant, Number = "6000111122223333", Last4 = "3333",
            InitialBalance = Money.Usd(5000), CurrentBalance = Money.Usd(5000), IssuedByEmployeeId = s.Employee, IssuedAt = T0,
        };
        await using (var db = pg.Context())
        {
            db.GiftCards.Add(card);
            await db.SaveChangesAsync();
        }
        // Include loads the issuing employee from a fresh context; the seeded name "Owner" proves
        // the foreign key points at that employee.
        await using (var db = pg.Context())
            Assert.Equal("Owner", (await db.GiftCards.Include(c => c.IssuedBy).SingleAsync(c => c.Id == card.Id)).IssuedBy.DisplayName);
    }

    /// <summary>
    /// Row shape for the raw SQL query below; its property names must match the selected column
    /// names.
    /// </summary>
    sealed record Raw(long Total, byte[] Id, string IdempotencyKey);

    /// <summary>
    /// The configuration holds only ConnectionStrings:Pos, so each test controls exactly what
    /// AddInfrastructure sees, null included.
    /// </summary>
    static ServiceProvider Services(string? connectionString, bool allowInMemory) =>
        new ServiceCollection().AddInfrastructure(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Pos"] = connectionString }).Build(),
            allowInMemory).BuildServiceProvider();

    /// <summary>
    /// SingleAsync throws when the row is absent or duplicated, so every use also checks that
    /// exactly one row exists.
    /// </summary>
    static async Task<InventoryRow> Row(PosDbContext db, Seed s, ProductVariantId variant) =>
        await db.Inventory.SingleAsync(i => i.LocationId == s.Location && i.VariantId == variant);

    /// <summary>
    /// EF Core maps a scalar SqlQuery from a column named Value, hence the alias.
    /// </summary>
    static async Task<List<string>> Tables(PosDbContext db) =>
        await db.Database.SqlQuery<string>($"SELECT table_name::text AS \"Value\" FROM information_schema.tables WHERE table_schema = 'public'").ToListAsync();

    /// <summary>
    /// The name "Shop" is what the AddInfrastructure test reads back.
    /// </summary>
    static Merchant NewMerchant() => new() { Id = MerchantId.New(), Name = "Shop", CreatedAt = T0 };

    /// <summary>
    /// The SKUs come from the ids so that each product and variant gets a distinct SKU.
    /// </summary>
    static Product NewProduct(Seed s, ProductId id, bool trackInventory, params ProductVariantId[] variants) => new()
    {
        Id = id, MerchantId = s.Merchant, Name = "Item", Sku = id.ToString(), BasePrice = Money.Usd(500),
        Type = ProductType.Physical, TrackInventory = trackInventory, CreatedAt = T0,
        Variants = variants.Select(v => new ProductVariant { Id = v, ProductId = id, Sku = v.ToString(), CreatedAt = T0 }).ToList(),
    };

    /// <summary>
    /// The header totals are fixed at 1234 whatever lines are passed, and the line totals are zero;
    /// only the quantities matter to inventory. Each sale gets a new idempotency key.
    /// </summary>
    static Transaction NewSale(Seed s, params (ProductId Product, ProductVariantId Variant, int Quantity)[] lines)
    {
        var id = TransactionId.New();
        return new Transaction
        {
            Id = id, MerchantId = s.Merchant, LocationId = s.Location, TerminalId = s.Terminal, EmployeeId = s.Employee,
            ReceiptNumber = 1, Subtotal = Money.Usd(1234), DiscountTotal = Money.Usd(0), TaxTotal = Money.Usd(0),
            TipTotal = Money.Usd(0), Total = Money.Usd(1234), ClientRecordedAt = T0, ServerRecordedAt = T0,
            IdempotencyKey = IdempotencyKey.New(),
            LineItems = lines.Select(l => new TransactionLineItem
            {
                Id = TransactionLineItemId.New(), TransactionId = id, ProductId = l.Product, VariantId = l.Variant,
                ProductNameSnapshot = "Item", VariantSkuSnapshot = "sku", Quantity = l.Quantity, UnitPrice = Money.Usd(500),
                LineSubtotal = Money.Usd(0), LineDiscountTotal = Money.Usd(0), LineTaxTotal = Money.Usd(0), LineTotal = Money.Usd(0),
            }).ToList(),
        };
    }

    /// <summary>
    /// A blind refund with no original transaction; each line carries its own restock flag, which
    /// is all the inventory test reads.
    /// </summary>
    static Refund NewRefund(Seed s, params (ProductId Product, ProductVariantId Variant, int Quantity, bool Restocked)[] lines)
    {
        var id = RefundId.New();
        return new Refund
        {
            Id = id, MerchantId = s.Merchant, LocationId = s.Location, TerminalId = s.Terminal, EmployeeId = s.Employee,
            RefundType = RefundType.Blind, RefundNumber = 1, Subtotal = Money.Usd(500), TaxTotal = Money.Usd(0),
            Total = Money.Usd(500), ClientRecordedAt = T0, ServerRecordedAt = T0, IdempotencyKey = IdempotencyKey.New(),
            LineItems = lines.Select(l => new RefundLineItem
            {
                Id = RefundLineItemId.New(), RefundId = id, ProductId = l.Product, VariantId = l.Variant,
                ProductNameSnapshot = "Item", VariantSkuSnapshot = "sku", Quantity = l.Quantity, UnitPrice = Money.Usd(500),
                LineSubtotal = Money.Usd(500), LineTaxTotal = Money.Usd(0), LineTotal = Money.Usd(500), Restocked = l.Restocked,
            }).ToList(),
        };
    }

    // A merchant with one location, terminal and employee.
    sealed record Seed(MerchantId Merchant, LocationId Location, TerminalId Terminal, EmployeeId Employee)
    {
        /// <summary>
        /// One save inserts the merchant, location, terminal and employee together; the employee's
        /// name "Owner" is what the gift card test expects.
        /// </summary>
        public static async Task<Seed> AddAsync(TestDb pg)
        {
            var merchant = NewMerchant();
            var s = new Seed(merchant.Id, LocationId.New(), TerminalId.New(), EmployeeId.New());
            await using var db = pg.Context();
            db.Merchants.Add(merchant);
            db.Locations.Add(new Location { Id = s.Location, MerchantId = s.Merchant, Name = "Main", CreatedAt = T0 });
            db.Terminals.Add(new Terminal { Id = s.Terminal, MerchantId = s.Merchant, LocationId = s.Location, Name = "Till 1", DeviceId = "dev-1", Platform = "Windows", ActivatedAt = T0 });
            db.Employees.Add(new Employee { Id = s.Employee, MerchantId = s.Merchant, DisplayName = "Owner", Role = EmployeeRole.Owner, PinHash = "h", PinSalt = "s", CreatedAt = T0 });
            await db.SaveChangesAsync();
            return s;
        }
    }
}

// A database of its own on the server named by POS_TEST_PG, dropped again on dispose.
sealed class TestDb : IAsyncDisposable
{
    /// <summary>
    /// Connection string for the server's own default database, used to create and drop the test
    /// database, which cannot be dropped over a connection to itself.
    /// </summary>
    readonly string _server;
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the name works as an unquoted
    /// identifier in CREATE DATABASE and DROP DATABASE.
    /// </summary>
    readonly string _name = "pos_test_" + Guid.NewGuid().ToString("N");
    public string ConnectionString { get; }

    TestDb(string server)
    {
        _server = server;
        // Same server and credentials, with only the database replaced by the new one.
        ConnectionString = new NpgsqlConnectionStringBuilder(server) { Database = _name }.ConnectionString;
    }

    public static async Task<TestDb> CreateAsync(bool migrate = true)
    {
        var server = Environment.GetEnvironmentVariable("POS_TEST_PG");
        // Fails the test with a clear message rather than letting Npgsql throw on a null
        // connection string.
        Assert.False(string.IsNullOrWhiteSpace(server), "POS_TEST_PG is not set: run the tests with test.sh, which starts PostgreSQL.");
        var pg = new TestDb(server!);
        await pg.ExecuteAsync($"CREATE DATABASE {pg._name}");
        if (migrate)
        {
            await using var db = pg.Context();
            await db.Database.MigrateAsync();
        }
        return pg;
    }

    /// <summary>
    /// Each call returns a new, untracked context; callers own it and dispose it.
    /// </summary>
    public PosDbContext Context() => new(new DbContextOptionsBuilder<PosDbContext>().UseNpgsql(ConnectionString).Options);

    async Task ExecuteAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(_server);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Clearing the pools closes this process's idle connections to the test database, and
        // FORCE ends any sessions still open, so the drop is not blocked.
        NpgsqlConnection.ClearAllPools();
        await ExecuteAsync($"DROP DATABASE IF EXISTS {_name} WITH (FORCE)");
    }
}
