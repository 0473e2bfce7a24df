/*
 * Paying and printing through the till's own screens and services on a migrated
 * client.db: cash with change, card through a fake payments server (declined, then approved as the
 * card half of a split), the receipt step against a TcpListener printer on 127.0.0.1, the file
 * fallback, a refused job, reprint, and the printer settings page with its status light.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Channels;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Payments;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Printing.EscPos;
using Belrorel.Pos.Client.Windows.Receipts;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Contracts.Payments;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SyncStatus = Belrorel.Pos.Client.Windows.Sync.SyncStatus;

namespace Belrorel.Pos.Tests.Client;

public sealed class PaymentAndPrintingTests : IAsyncLifetime
{
    /// <summary>
    /// The EAN-13 code given to the seeded coffee variant. RingUpAsync scans it twice, so the sale
    /// holds two coffees at the 3.50 base price, and the total it expects is $7.00.
    /// </summary>
    private const string CoffeeBarcode = "0123456789012";
    /// <summary>
    /// These are the drawer-kick sequences the tests look for in jobs sent to the printer. The two
    /// differ only in their third byte, 0 against 1. Jobs made with the default saved settings
    /// carry KickPin2. The settings page test switches IsPin5 on and then expects KickPin5.
    /// </summary>
    private static readonly byte[] KickPin2 = [0x1B, (byte)'p', 0, 25, 250];
    private static readonly byte[] KickPin5 = [0x1B, (byte)'p', 1, 25, 250];

    /// <summary>
    /// Each test instance gets its own temporary folder. It holds client.db, printer.json and the
    /// receipts fallback folder, and DisposeAsync deletes the whole folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"pay-{Guid.NewGuid():N}");
    private readonly SessionState _session = new();
    /// <summary>
    /// This session is activated in InitializeAsync and passed to every sale screen. It is separate
    /// from the unactivated sessions that Shell creates.
    /// </summary>
    private readonly TerminalSession _terminal = new(new InMemorySecretStore());
    /// <summary>
    /// One fake is shared by every card screen in a test. Its Starts and Keys lists therefore
    /// gather every payment start the test sends, in order.
    /// </summary>
    private readonly FakePayments _payments = new();
    /// <summary>
    /// Holds sale screens, status monitors and service providers made during a test. DisposeAsync
    /// disposes them before it clears the pools and deletes the folder.
    /// </summary>
    private readonly List<IDisposable> _owned = [];
    private MainViewModel _shell = null!;
    private NavigationService _navigation = null!;
    private Employee _owner = null!;
    private Employee _cashier = null!;
    private ProductVariantId _coffee;

    private string DbPath => Path.Combine(_dir, "client.db");

    /// <summary>
    /// Each call opens a new context on the same file. Screens and the checks that read back data
    /// never share change tracking, so every read sees only what was committed.
    /// </summary>
    private ClientDbContext Db() =>
        new(new DbContextOptionsBuilder<ClientDbContext>().UseSqlite($"Data Source={DbPath}").Options);

    /// <summary>How many saves of the cash screen fail, as on a full disk, before one goes through.</summary>
    private int _failedCashSaves;

    /// <summary>
    /// Only the cash screen gets a context with the FailedCashSave interceptor. Setting
    /// _failedCashSaves therefore fails cash-screen saves and leaves seeding, the receipt step and
    /// verification reads alone.
    /// </summary>
    private ClientDbContext CashDb() =>
        new(new DbContextOptionsBuilder<ClientDbContext>().UseSqlite($"Data Source={DbPath}")
            .AddInterceptors(new FailedCashSave(this)).Options);

    /// <summary>
    /// The folder must exist before SQLite opens the file. The database is migrated and seeded, and
    /// then one coffee product is added with one variant, a barcode and 5 in stock. The session
    /// then gets the seeded merchant, location and terminal, with the cashier signed in.
    /// </summary>
    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        await using var db = Db();
        await ClientDatabaseInitializer.InitializeAsync(db, NullLogger.Instance);
        await ClientSeedData.EnsureSeededAsync(db);
        var now = DateTimeOffset.UtcNow;
        var coffee = new Product
        {
            Id = ProductId.New(), MerchantId = WellKnownIds.DemoMerchant, Name = "Coffee", Sku = "COFFEE",
            BasePrice = Money.Usd(350), Type = ProductType.Physical, CreatedAt = now,
        };
        var cup = new ProductVariant { Id = ProductVariantId.New(), ProductId = coffee.Id, Sku = "COF-1", CreatedAt = now };
        _coffee = cup.Id;
        db.AddRange(coffee, cup);
        db.Add(new ProductBarcode { Id = ProductBarcodeId.New(), VariantId = cup.Id, Barcode = CoffeeBarcode, Symbology = BarcodeSymbology.Ean13, CreatedAt = now });
        // With 5 on hand, the two-coffee cash sale leaves 3, which the cash sale test checks.
        db.StockLevels.Add(new StockLevel { VariantId = cup.Id, OnHand = 5, UpdatedAt = now });
        await db.SaveChangesAsync();

        _owner = await db.Employees.SingleAsync(e => e.Id == WellKnownIds.DemoOwner);
        _cashier = await db.Employees.SingleAsync(e => e.Id == WellKnownIds.DemoCashier);
        // SingleAsync throws unless the seed made exactly one merchant, one location and one
        // terminal.
        _session.SetTerminalContext(await db.Merchants.SingleAsync(), await db.Locations.SingleAsync(), await db.Terminals.SingleAsync());
        _session.SignIn(_cashier);
        // The licence gate stays in force: this test's own call makes the subscription active.
        _terminal.OnActivated("credential", WellKnownIds.DemoMerchant, WellKnownIds.DemoWindowsTerminal, SubscriptionState.Active);
        // The shell has no printer monitor. The navigation service gets no service provider and
        // the shell that screens are shown in. Every screen these tests reach is built by the
        // factory lambdas in RingUpAsync and Delivery.
        _shell = Shell(null);
        _navigation = new NavigationService(null!, _shell);
    }

    /// <summary>
    /// Disposables go first. ClearAllPools then closes pooled SQLite connections, which otherwise
    /// keep client.db open and make the recursive delete fail on Windows.
    /// </summary>
    public Task DisposeAsync()
    {
        _owned.ForEach(d => d.Dispose());
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>The shell, with its own terminal session: its banner handler needs the WPF dispatcher.</summary>
    private static MainViewModel Shell(PrinterStatusMonitor? monitor)
    {
        // A new, never-activated session is made for each shell, so _terminal is not touched.
        // Passing a monitor is what gives the shell a printer light.
        var terminal = new TerminalSession(new InMemorySecretStore());
        return new MainViewModel(new SyncStatus(),
            new CatalogSyncService(null!, null!, terminal, new LocalTaxRates(), NullLogger<CatalogSyncService>.Instance),
            terminal, monitor);
    }

    /// <summary>A printer service whose saved settings point at <paramref name="port"/>, or at no printer.</summary>
    private (IPrinterService Printer, PrinterSettingsStore Store) Printer(int? port)
    {
        var store = new PrinterSettingsStore(Path.Combine(_dir, "printer.json"));
        // A null port saves a null host, which leaves the settings unconfigured. Port falls back
        // to 9100. The settings are saved as the owner, because the settings test shows a
        // cashier's save throwing UnauthorizedAccessException.
        store.Save(new PrinterSettings { Host = port is null ? null : "127.0.0.1", Port = port ?? 9100 }, _owner);
        // The ReceiptPrinter reads its settings from the store. It is given a file printer that
        // writes into the receipts folder, which is where unconfigured receipts end up in the
        // file-fallback test.
        return (new ReceiptPrinter(store, new EscPosFilePrinterService(Path.Combine(_dir, "receipts"))), store);
    }

    /// <summary>
    /// Every receipt step gets fresh contexts for itself and for the email submitter. The audit log
    /// is handed the Db method itself, so it opens its own contexts when it writes.
    /// </summary>
    private ReceiptDeliveryViewModel Delivery(SaleViewModel sale, Domain.Sales.Transaction transaction, IPrinterService printer) =>
        new(sale, transaction, Db(), _session, _navigation, printer, new ReceiptEmailSubmitter(Db()),
            audit: new TillAuditLog(Db, _session));

    /// <summary>The sale screen with two coffees scanned, wired to the real payment screens.</summary>
    private async Task<SaleViewModel> RingUpAsync(IPrinterService printer)
    {
        var taxRates = new LocalTaxRates();
        await using (var db = Db())
        {
            await taxRates.ReloadAsync(db);
        }

        // The card factory takes the sale and the cash already tendered, which is null for a
        // card-only sale. Each card screen gets a CurrentSaleStore over the same database with a
        // new Guid, and a receipt-step factory that uses the given printer.
        Func<SaleViewModel, Money?, CardPaymentViewModel> card = (sale, cash) => new CardPaymentViewModel(
            sale, Db(), _session, _navigation, new PaymentsApiClient(_payments),
            (s, t) => Delivery(s, t, printer), cash, new CurrentSaleStore(Db, Guid.NewGuid()));
        // The cash screen gets CashDb and the card factory, so Pay Rest By Card can carry the cash
        // part into the card screen. A card-only sale passes null cash. The third factory returns
        // null.
        var vm = new SaleViewModel(Db(), taxRates, _session, _navigation,
            sale => new CashPaymentViewModel(sale, CashDb(), _session, _navigation, (s, t) => Delivery(s, t, printer), card),
            sale => card(sale, null), _ => null!, terminal: _terminal);
        _owned.Add(vm);
        vm.OnActivated();
        // OnActivated starts loading the catalog. The private CatalogLoaded task is read by
        // reflection and awaited so the barcode scans below find the coffee.
        await (Task)typeof(SaleViewModel).GetProperty("CatalogLoaded", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm)!;
        // Scanning the same barcode twice gives 2 × 3.50. The assertion that follows checks that
        // this rings up as $7.00.
        for (var i = 0; i < 2; i++)
        {
            vm.SearchText = CoffeeBarcode;
            vm.SubmitSearchCommand.Execute(null);
        }

        Assert.Equal("$7.00", vm.TotalText);
        return vm;
    }

    /// <summary>
    /// Rings up two coffees and pays 10.00 cash, pressing Complete again after a failed save;
    /// returns the receipt step.
    /// </summary>
    private async Task<ReceiptDeliveryViewModel> CashSaleAsync(IPrinterService printer, bool firstSaveFails = false)
    {
        // Tendering 10.00 against 7.00 leaves 3.00 change, and that is checked before Complete is
        // pressed.
        var sale = await RingUpAsync(printer);
        sale.PayCashCommand.Execute(null);
        var cash = Assert.IsType<CashPaymentViewModel>(_shell.CurrentViewModel);
        cash.TenderedText = "10.00";
        Assert.Equal("$3.00", cash.ChangeText);
        if (firstSaveFails)
        {
            // With the counter at 1, the interceptor throws on the next cash save only. The first
            // Complete shows the error, and the second press saves.
            _failedCashSaves = 1;
            await cash.CompleteCommand.ExecuteAsync(null);
            Assert.StartsWith("Could not complete sale", cash.ErrorMessage);
        }
        await cash.CompleteCommand.ExecuteAsync(null);
        // The error message is checked only on the path with no failure. On the retry path the
        // failed press has already been checked through its message.
        if (!firstSaveFails)
        {
            Assert.Null(cash.ErrorMessage);
        }
        // A successful Complete navigates the shell to the receipt step, which is returned for the
        // print and email checks.
        return Assert.IsType<ReceiptDeliveryViewModel>(_shell.CurrentViewModel);
    }

    [Fact]
    public async Task A_cash_sale_records_the_sale_its_change_the_outbox_row_and_the_stock_move()
    {
        // The retry after a failed save records the sale once.
        await CashSaleAsync(Printer(null).Printer, firstSaveFails: true);

        // Despite the failed first save, the database holds one sale with one cash payment of
        // 10.00 and 3.00 change. It also holds one POST outbox row keyed by the sale's idempotency
        // key, and stock of 5 − 2 = 3.
        await using var db = Db();
        var sale = await db.Transactions.Include(t => t.Payments).SingleAsync();
        var cash = Assert.Single(sale.Payments);
        Assert.Equal((TenderType.Cash, 1000L, 300L), (cash.TenderType, cash.Amount.MinorUnits, cash.ChangeGiven.MinorUnits));
        Assert.Equal(700, sale.Total.MinorUnits);
        var outbox = await db.OutboxEntries.SingleAsync();
        Assert.Equal(("/api/v1/transactions", "POST", sale.IdempotencyKey), (outbox.Endpoint, outbox.Method, outbox.IdempotencyKey));
        Assert.Contains(sale.Id.ToString(), outbox.Payload);
        Assert.Equal(3, (await db.StockLevels.SingleAsync(s => s.VariantId == _coffee)).OnHand);
        // A store over the same database with a fresh Guid loads nothing, so no sale in progress
        // is left saved after completion.
        Assert.Null(new CurrentSaleStore(Db, Guid.NewGuid()).Load());
    }

    [Fact]
    public async Task The_receipt_step_prints_to_the_network_printer_with_the_drawer_kick_and_queues_an_email()
    {
        // The fake printer listens on a free loopback port, and Printer(port) saves settings
        // pointing at it.
        using var device = new FakePrinter();
        var (printer, _) = Printer(device.Port);
        var delivery = await CashSaleAsync(printer);

        await delivery.PrintCommand.ExecuteAsync(null);
        Assert.Null(delivery.ErrorMessage);
        Assert.True(delivery.PrintCompleted);
        Assert.Equal("Receipt printed.", delivery.Status);
        var job = await device.NextJobAsync();
        // The job opens with ESC @ followed by the five-byte pin-2 kick, which makes seven bytes
        // and hence job[..7]. It closes with the three bytes GS V 1.
        Assert.Equal([0x1B, (byte)'@', .. KickPin2], job[..7]);
        Assert.Equal([0x1D, (byte)'V', 1], job[^3..]);
        var text = Encoding.ASCII.GetString(job);
        Assert.Contains("Receipt #" + delivery.ReceiptNumberText, text);
        Assert.Contains("2 x Coffee", text);
        Assert.Contains("Change", text);

        // The drawer opened once, with the receipt: a retry does not kick it again.
        await using (var db = Db())
        {
            // Only one drawer.opened audit event exists after the cash receipt printed with the
            // kick.
            Assert.Single(await db.PendingAuditEvents.Where(e => e.EventJson.Contains("drawer.opened")).ToListAsync());
        }

        // An address without the right form is refused with a message. The same address padded
        // with spaces is accepted and queued.
        delivery.EmailAddress = "not an address";
        await delivery.EmailCommand.ExecuteAsync(null);
        Assert.Equal("Enter a valid email address.", delivery.ErrorMessage);
        delivery.EmailAddress = " ann@example.com ";
        await delivery.EmailCommand.ExecuteAsync(null);
        Assert.True(delivery.EmailQueued);
        await using (var db = Db())
        {
            // The email becomes a Pending outbox row for the receipts email endpoint, carrying the
            // address and the receipt's line text.
            var email = await db.OutboxEntries.SingleAsync(e => e.Endpoint == "/api/v1/receipts/email");
            Assert.Equal(OutboxStatus.Pending, email.Status);
            Assert.Contains("ann@example.com", email.Payload);
            Assert.Contains("2 x Coffee", email.Payload);
        }
    }

    [Fact]
    public async Task Reprint_finds_the_last_sale_and_prints_it_without_opening_the_drawer()
    {
        using var device = new FakePrinter();
        var (printer, _) = Printer(device.Port);
        // The provider's scope factory gives ReceiptReprinter a new context per scope. The
        // provider is added to _owned so it is disposed with the test.
        var scopes = new ServiceCollection().AddScoped(_ => Db()).BuildServiceProvider();
        _owned.Add(scopes);
        var reprinter = new ReceiptReprinter(scopes.GetRequiredService<IServiceScopeFactory>(), _session, printer);
        // Before any sale is recorded, the reprinter returns a message instead of printing.
        Assert.Equal("No receipts on this terminal yet.", (await reprinter.ReprintLastAsync(CancellationToken.None)).Message);

        var delivery = await CashSaleAsync(printer);
        var result = await reprinter.ReprintLastAsync(CancellationToken.None);
        Assert.True(result.IsSuccess);
        Assert.Equal($"Receipt #{delivery.ReceiptNumberText} reprinted.", result.Message);
        var job = await device.NextJobAsync();
        Assert.Contains("Receipt #" + delivery.ReceiptNumberText, Encoding.ASCII.GetString(job));
        Assert.Contains("*** REPRINT ***", Encoding.ASCII.GetString(job));
        // The reprint carries the receipt number and a REPRINT banner, and the pin-2 kick bytes
        // appear nowhere in the job.
        Assert.False(Contains(job, KickPin2));
    }

    [Fact]
    public async Task Without_a_printer_the_receipt_goes_to_a_file_and_folds_masked_codes_to_ascii()
    {
        // With no host saved, the receipt is written to a file. The result still counts as a
        // success, with status NotSetUp and the file path in Detail.
        var (printer, store) = Printer(null);
        Assert.False(store.Current.IsConfigured);
        var result = await printer.PrintReceiptAsync(Document("Card •••• 4321 · balance $5.00"));

        Assert.True(result.IsSuccess);
        Assert.Equal(PrinterState.NotSetUp, result.Status?.State);
        // The file name begins with the document's receipt number 000042 inside the receipts
        // folder.
        Assert.StartsWith(Path.Combine(_dir, "receipts", "receipt-000042-"), result.Detail);
        var text = Encoding.ASCII.GetString(await File.ReadAllBytesAsync(result.Detail!));
        // The bullet dots become asterisks and the middle dot becomes a hyphen. No question marks
        // appear, which would show characters that could not be printed in ASCII.
        Assert.Contains("Card **** 4321 - balance $5.00", text);
        Assert.DoesNotContain("?", text);
    }

    [Fact]
    public async Task A_printer_out_of_paper_refuses_the_job_but_still_opens_the_drawer_and_the_light_follows()
    {
        // The fake answers the paper status request with 0x72 instead of its default 0x12. The
        // printer service reports that answer as NoPaper.
        using var device = new FakePrinter { PaperStatus = 0x72 };
        var (printer, _) = Printer(device.Port);
        var monitor = new PrinterStatusMonitor(printer);
        _owned.Add(monitor);
        var changes = new List<PrinterState>();
        // Every state change the monitor raises is recorded, to show that only one change
        // happened.
        monitor.Changed += (_, s) => changes.Add(s.State);

        // The receipt is refused after the status check. openDrawer still sends the kick on a
        // connection of its own, so DrawerOpened is true while IsSuccess is false.
        var result = await printer.PrintReceiptAsync(Document(null), openDrawer: true);
        Assert.False(result.IsSuccess);
        Assert.Equal(PrinterState.NoPaper, result.Status?.State);
        Assert.Contains("out of paper", result.ErrorMessage);
        Assert.True(result.DrawerOpened);
        // Only the separate kick reached the printer, not the receipt.
        Assert.Equal([0x1B, (byte)'@', .. KickPin2], await device.NextJobAsync());

        // The light shows the refusal; the kick that went through after it does not hide it.
        Assert.Equal(PrinterState.NoPaper, monitor.Current.State);
        // The kick succeeded after the refusal, yet the list holds a single NoPaper change.
        Assert.Equal([PrinterState.NoPaper], changes);
        // A shell built on this monitor takes its printer light text and colour from the monitor's
        // current state.
        var shell = Shell(monitor);
        Assert.Equal(("Out of paper", "#E53935"), (shell.PrinterStatusText, shell.PrinterStatusColor));

        // A printer that hangs up when asked for its status printed nothing.
        using var dropping = new FakePrinter { HangsUp = true };
        // HangsUp closes the connection at the status request. The job fails as Offline with a
        // dropped-connection message.
        var lost = await Printer(dropping.Port).Printer.PrintReceiptAsync(Document(null));
        Assert.Equal((false, PrinterState.Offline), (lost.IsSuccess, lost.Status?.State));
        Assert.Contains("dropped the connection", lost.ErrorMessage);
    }

    [Fact]
    public async Task A_card_charge_declined_records_nothing_and_an_approved_one_records_brand_and_last_4_beside_the_cash()
    {
        // The printer is unconfigured because this test never prints.
        var sale = await RingUpAsync(Printer(null).Printer);
        sale.PayCashCommand.Execute(null);
        var cash = Assert.IsType<CashPaymentViewModel>(_shell.CurrentViewModel);
        // Tendering 2.00 against 7.00 leaves 5.00. Pay Rest By Card then opens the card screen
        // with a total of 5.00.
        cash.TenderedText = "2.00";
        Assert.Equal("$5.00 left to pay", cash.RemainingText);
        cash.PayRestByCardCommand.Execute(null);
        var card = Assert.IsType<CardPaymentViewModel>(_shell.CurrentViewModel);
        Assert.Equal("$5.00", card.TotalText);

        // The first start is answered as pi_1, and polling pi_1 returns a decline. The screen
        // shows the decline and records nothing.
        await card.ChargeCommand.ExecuteAsync(null);
        Assert.True(card.IsDeclined);
        Assert.Equal("Your card was declined.", card.ErrorMessage);
        await using (var db = Db())
        {
            Assert.Empty(await db.Transactions.ToListAsync());
            Assert.Empty(await db.OutboxEntries.ToListAsync());
        }

        // The second press starts pi_2, which the fake answers as processing and then as succeeded
        // when polled.
        await card.ChargeCommand.ExecuteAsync(null);
        Assert.True(card.IsApproved);
        Assert.Equal(2, _payments.Starts.Count);
        // Both starts asked for 500. The keys differ, so after a decline the charge starts over
        // with a new idempotency key.
        Assert.All(_payments.Starts, s => Assert.Contains("\"amountMinor\":500", s));
        Assert.NotEqual(_payments.Keys[0], _payments.Keys[1]);

        await using (var db = Db())
        {
            var recorded = await db.Transactions.Include(t => t.Payments).SingleAsync();
            // The payments are sorted by tender type, and the test expects the cash leg at index 0
            // and the card leg at index 1.
            var paid = recorded.Payments.OrderBy(p => p.TenderType).ToList();
            Assert.Equal((TenderType.Cash, 200L), (paid[0].TenderType, paid[0].Amount.MinorUnits));
            Assert.Equal((TenderType.Card, 500L, "visa", "4242", "pi_2", CardEntryMethod.Contactless),
                (paid[1].TenderType, paid[1].Amount.MinorUnits, paid[1].CardBrandSnapshot, paid[1].CardLast4Snapshot,
                    paid[1].ProcessorReference, paid[1].CardEntryMethod));
            // The card leg keeps the idempotency key sent with the approved start, not the key of
            // the declined one.
            Assert.Equal(_payments.Keys[1], paid[1].IdempotencyKey.ToString());
            Assert.Single(await db.OutboxEntries.Where(e => e.Endpoint == "/api/v1/transactions").ToListAsync());
        }

        // Done leaves the card screen for the receipt step.
        card.DoneCommand.Execute(null);
        Assert.IsType<ReceiptDeliveryViewModel>(_shell.CurrentViewModel);
    }

    [Fact]
    public async Task A_card_start_whose_answer_was_lost_is_resent_with_its_key_after_a_restart()
    {
        var sale = await RingUpAsync(Printer(null).Printer);
        // This store stands for a restarted till. A pending card payment saved in it makes the
        // card screen resend that start.
        var store = new CurrentSaleStore(Db, Guid.NewGuid());
        var start = new PaymentStartRequest
        {
            MerchantId = WellKnownIds.DemoMerchant.ToString(), TerminalId = WellKnownIds.DemoWindowsTerminal.ToString(),
            AmountMinor = 700, Currency = "USD", EnableTipping = true,
        };
        var key = IdempotencyKey.New();
        // These placeholders make the resent start the second entry. The fake then answers pi_2 as
        // processing and its poll as succeeded. Without them it would be pi_1 and be declined.
        _payments.Starts.Add("lost");
        _payments.Keys.Add("lost");
        Assert.True(store.SavePendingCard(new PendingCardPayment(null, 700, null, DateTimeOffset.UtcNow.AddMinutes(-5),
            key.ToString(), Start: PendingCardStart.From(start))));

        var card = new CardPaymentViewModel(sale, Db(), _session, _navigation, new PaymentsApiClient(_payments),
            (_, _) => null!, currentSale: store);
        // A saved pending card turns the charge button into Retry before anything is sent.
        Assert.Equal("Retry", card.ChargeButtonText);
        await card.ChargeCommand.ExecuteAsync(null);

        Assert.True(card.IsApproved);
        // The last key the fake received is the saved one, so the resend reused it. After approval
        // the pending record is cleared.
        Assert.Equal(key.ToString(), _payments.Keys[^1]);
        Assert.Null(store.LoadPendingCard());
        await using var db = Db();
        // The recorded payment is 700, matching the pending record, while the fake's status
        // answers always report 500.
        Assert.Equal(700, (await db.TransactionPayments.SingleAsync()).Amount.MinorUnits);
    }

    [Fact]
    public async Task A_cancel_answered_with_an_empty_or_unreadable_body_still_gives_its_outcome()
    {
        var api = new PaymentsApiClient(_payments);
        // A 200 answer with no content still gives Cancelled, with no status to report.
        _payments.CancelAnswer = new HttpResponseMessage(HttpStatusCode.OK);
        var cancelled = await api.CancelAsync("pi_9", IdempotencyKey.New(), CancellationToken.None);
        Assert.Equal((PaymentCancelOutcome.Cancelled, null), (cancelled.Outcome, cancelled.Status));

        // A 409 answer whose body is HTML and not JSON still maps to AlreadySucceeded, with a null
        // status.
        _payments.CancelAnswer = new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("<html>busy</html>") };
        var raced = await api.CancelAsync("pi_9", IdempotencyKey.New(), CancellationToken.None);
        Assert.Equal((PaymentCancelOutcome.AlreadySucceeded, null), (raced.Outcome, raced.Status));
    }

    [Fact]
    public async Task Printer_settings_are_saved_by_a_manager_tested_and_come_back_but_a_cashier_may_not_save()
    {
        using var device = new FakePrinter();
        var (printer, store) = Printer(null);
        var monitor = new PrinterStatusMonitor(printer);
        _owned.Add(monitor);
        // The TaskCompletionSource completes when the monitor first reports Online. TrySetResult
        // ignores any later Online changes.
        var online = new TaskCompletionSource();
        monitor.Changed += (_, s) => { if (s.State == PrinterState.Online) online.TrySetResult(); };
        // The monitor starts while the settings still point at no printer. It has to pick up the
        // printer saved by the page later on.
        await monitor.StartAsync(CancellationToken.None);

        // The owner signs in so the page allows saving.
        _session.SignIn(_owner);
        // The spaces around the host are dropped when saving, as the saved message and the
        // reloaded settings show.
        var page = new PrinterSettingsViewModel(store, printer, _session, monitor)
        {
            HostText = " 127.0.0.1 ", PortText = device.Port.ToString(), Is58mm = true, IsPin5 = true, AutoPrint = false,
        };
        // A port that is not a number is refused with a message before anything is saved. The
        // valid port is then set again.
        page.PortText = "91x";
        page.SaveCommand.Execute(null);
        Assert.Equal("The port must be a number (receipt printers use 9100).", page.ErrorMessage);
        page.PortText = device.Port.ToString();
        page.SaveCommand.Execute(null);
        Assert.Equal($"Saved. Receipts go to the printer at 127.0.0.1:{device.Port}.", page.Message);

        await page.TestPrintCommand.ExecuteAsync(null);
        Assert.Null(page.ErrorMessage);
        var test = Encoding.ASCII.GetString(await device.NextJobAsync());
        Assert.Contains("TEST PAGE", test);
        // 58 mm paper prints with 32 columns, and the test page says so.
        Assert.Contains("58 mm (32 columns)", test);
        await page.OpenDrawerCommand.ExecuteAsync(null);
        // With IsPin5 saved, the drawer job carries KickPin5.
        Assert.True(Contains(await device.NextJobAsync(), KickPin5));
        await page.CheckStatusCommand.ExecuteAsync(null);
        Assert.Equal($"Printer online at 127.0.0.1:{device.Port}", page.StatusText);
        // The Online change must arrive within 10 seconds, once the monitor sees the newly saved
        // printer.
        await online.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // A new store reading the same file returns settings equal by value to what the page
        // saved.
        var reloaded = new PrinterSettingsStore(Path.Combine(_dir, "printer.json")).Current;
        Assert.Equal(new PrinterSettings { Host = "127.0.0.1", Port = device.Port, Paper = PaperWidth.Mm58, DrawerPin = 5, AutoPrint = false }, reloaded);
        Assert.Equal(32, reloaded.Columns);
        // Saving port 0 throws ArgumentException, even for the owner.
        Assert.Throws<ArgumentException>(() => store.Save(reloaded with { Port = 0 }, _owner));

        _session.SignIn(_cashier);
        // Signed in as the cashier, the page can't edit, and Save only shows the read-only note.
        // The store itself throws for a cashier, and the file keeps the owner's settings.
        var readOnly = new PrinterSettingsViewModel(store, printer, _session) { HostText = "" };
        Assert.False(readOnly.CanEdit);
        readOnly.SaveCommand.Execute(null);
        Assert.Equal(readOnly.ReadOnlyNote, readOnly.ErrorMessage);
        Assert.Throws<UnauthorizedAccessException>(() => store.Save(new PrinterSettings(), _cashier));
        Assert.Equal(reloaded, new PrinterSettingsStore(Path.Combine(_dir, "printer.json")).Current);

        // The shell's printer light, from the monitor's last check.
        var shell = Shell(monitor);
        Assert.Equal(("Printer ready", "#43A047"), (shell.PrinterStatusText, shell.PrinterStatusColor));
    }

    /// <summary>
    /// A fixed one-coffee receipt paid by gift card. The optional note lets the file test put
    /// non-ASCII text on the payment line. Receipt number 000042 names the fallback file.
    /// </summary>
    private static ReceiptDocument Document(string? note) => new()
    {
        Header = new ReceiptHeader
        {
            MerchantName = "Demo Cafe", ReceiptNumber = "000042", ClientRecordedAt = DateTimeOffset.UtcNow,
            CashierName = "Demo Cashier", TerminalName = "Front Counter",
        },
        LineItems = [new ReceiptLineItem { Name = "Coffee", Quantity = 1, UnitPrice = Money.Usd(350), LineTotal = Money.Usd(350) }],
        Totals = new ReceiptTotals
        {
            Subtotal = Money.Usd(350), DiscountTotal = Money.Usd(0), TaxTotal = Money.Usd(0), TipTotal = Money.Usd(0), Total = Money.Usd(350),
        },
        Payments = [new ReceiptPaymentLine { TenderLabel = "Gift Card", Amount = Money.Usd(350), Note = note }],
        Footer = new ReceiptFooter { ThankYouMessage = "Thank you!" },
    };

    /// <summary>
    /// Finds a byte sequence anywhere in a job, used to look for the kick bytes.
    /// </summary>
    private static bool Contains(byte[] haystack, byte[] needle) => haystack.AsSpan().IndexOf(needle) >= 0;

    /// <summary>
    /// A network receipt printer on 127.0.0.1: answers DLE EOT status requests (paper byte from
    /// <see cref="PaperStatus"/>) and hands each connection's job bytes to the test.
    /// </summary>
    private sealed class FakePrinter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port. Port reads the chosen one back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Each finished connection that sent job bytes adds one array. NextJobAsync reads them in
        /// order.
        /// </summary>
        private readonly Channel<byte[]> _jobs = Channel.CreateUnbounded<byte[]>();

        public FakePrinter()
        {
            _listener.Start();
            // The accept loop runs until Dispose stops the listener, which makes
            // AcceptTcpClientAsync throw and ends the loop. Each client is served on its own task.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => ServeAsync(client));
                }
            });
        }

        public byte PaperStatus { get; init; } = 0x12;

        /// <summary>Closes the connection at the first status request instead of answering it.</summary>
        public bool HangsUp { get; init; }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Waits up to 10 seconds for the next job, then throws OperationCanceledException.
        /// </summary>
        public async Task<byte[]> NextJobAsync()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await _jobs.Reader.ReadAsync(timeout.Token);
        }

        public void Dispose() => _listener.Stop();

        /// <summary>
        /// Collects one connection's bytes. Before any job bytes arrive, each three-byte request
        /// starting with 0x10 is answered and removed. From the first other byte, everything on
        /// that connection is job data, including any later 0x10 bytes. The job is handed over once
        /// the client closes its side.
        /// </summary>
        private async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var job = new List<byte>();
            var pending = new List<byte>();
            var buffer = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                pending.AddRange(buffer[..read]);
                while (pending.Count > 0)
                {
                    if (job.Count == 0 && pending[0] == 0x10)
                    {
                        // A request split across reads waits here until all three bytes have
                        // arrived.
                        if (pending.Count < 3) break;
                        if (HangsUp) return;
                        // A third byte of 4 gets PaperStatus; any other third byte gets 0x12.
                        await stream.WriteAsync(new[] { pending[2] == 4 ? PaperStatus : (byte)0x12 });
                        pending.RemoveRange(0, 3);
                        continue;
                    }
                    // The rest of pending is treated as job data. After this, job.Count is above
                    // zero, so no further status requests are recognised.
                    job.AddRange(pending);
                    pending.Clear();
                }
            }
            // A connection that only asked for status (a check, or a refused job) is no job.
            if (job.Count > 0)
            {
                await _jobs.Writer.WriteAsync(job.ToArray());
            }
        }
    }

    /// <summary>
    /// The counter is decremented on every save. While it is still positive, the save throws
    /// DbUpdateException. Starting from 1, the first save fails and every later save passes as the
    /// counter goes to 0 and below.
    /// </summary>
    private sealed class FailedCashSave(PaymentAndPrintingTests owner) : SaveChangesInterceptor
    {
        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
            DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default) =>
            owner._failedCashSaves-- > 0 ? throw new DbUpdateException("disk full") : ValueTask.FromResult(result);
    }

    /// <summary>
    /// The server's card reader behind the payments client: the first start is declined, every
    /// later one succeeds with a Visa tapped on the reader.
    /// </summary>
    private sealed class FakePayments : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// The request bodies and Idempotency-Key values of every payment start, in the order they
        /// were sent.
        /// </summary>
        public List<string> Starts { get; } = [];
        public List<string> Keys { get; } = [];
        public HttpResponseMessage? CancelAnswer { get; set; }

        /// <summary>
        /// disposeHandler is false, so disposing a client made from this factory leaves the shared
        /// fake usable.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false) { BaseAddress = new Uri("http://127.0.0.1/") };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Routing works as follows: any path ending in /cancel returns CancelAnswer, the start
            // path records the request and answers pi_N, and any other path is a status poll whose
            // last segment is the payment id.
            var path = request.RequestUri!.AbsolutePath;
            if (path.EndsWith("/cancel", StringComparison.Ordinal))
            {
                return CancelAnswer!;
            }
            if (path == "/api/v1/payments/start")
            {
                Starts.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
                Keys.Add(request.Headers.GetValues("Idempotency-Key").Single());
                // The first start is answered as needing a payment method, and every later start
                // as processing.
                return Answer($"pi_{Starts.Count}", Starts.Count == 1 ? "requires_payment_method" : "processing");
            }
            var id = path.Split('/')[^1];
            // Polls for pi_1 return the decline message; every other id has succeeded.
            return id == "pi_1"
                ? Answer(id, "requires_payment_method", "Your card was declined.")
                : Answer(id, "succeeded");
        }

        /// <summary>
        /// Brand, last four digits and entry method are filled in only for succeeded answers. Every
        /// answer reports 500 minor units.
        /// </summary>
        private static HttpResponseMessage Answer(string id, string status, string? error = null) => new(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new PaymentStatusResponse
            {
                PaymentIntentId = id, Status = status, AmountMinor = 500, Currency = "usd", LastError = error,
                CardBrand = status == "succeeded" ? "visa" : null, CardLast4 = status == "succeeded" ? "4242" : null,
                EntryMethod = status == "succeeded" ? "contactless" : null,
            }),
        };
    }
}
