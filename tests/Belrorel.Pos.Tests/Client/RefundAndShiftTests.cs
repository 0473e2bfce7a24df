/*
 * Shifts, cash events and refunds through the till's own view models and
 * ShiftService on a client.db made by ClientDatabaseInitializer. Approvals, the drawer and the
 * refunds server are answered by the test: an IManagerApproval, an IPrinterService and a fake
 * HTTP handler behind the real RefundsApiClient. No System.Windows path runs.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Printing;
using Belrorel.Pos.Client.Windows.Printing.EscPos;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Shifts;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Belrorel.Pos.Tests.Client;

public sealed class RefundAndShiftTests : IAsyncLifetime
{
    /// <summary>
    /// Each test uses its own SQLite file in the temp folder, which DisposeAsync deletes.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"till-refunds-{Guid.NewGuid():N}.db");
    private readonly SessionState _session = new();
    private readonly Approver _approver = new();
    private readonly RefundsServer _server = new();
    /// <summary>
    /// A variant id that has only a stock level, with no product row. Every seeded sale sells it as
    /// a mug line.
    /// </summary>
    private readonly ProductVariantId _mug = ProductVariantId.New();
    private ServiceProvider _services = null!;
    private MainViewModel _shell = null!;
    private NavigationService _navigation = null!;
    private Employee _owner = null!;
    private Employee _cashier = null!;

    /// <summary>
    /// Completion passes a FailingSave interceptor here so refund saves can be made to fail. All
    /// other callers pass nothing.
    /// </summary>
    private ClientDbContext Db(params IInterceptor[] interceptors) =>
        new(new DbContextOptionsBuilder<ClientDbContext>().UseSqlite($"Data Source={_path}")
            .AddInterceptors(interceptors).Options);

    private static Money Usd(long minor) => Money.Usd(minor);

    public async Task InitializeAsync()
    {
        await using var db = Db();
        await ClientDatabaseInitializer.InitializeAsync(db, NullLogger.Instance);
        await ClientSeedData.EnsureSeededAsync(db);
        // Five on hand, so restocking two refunded mugs leaves 7.
        db.StockLevels.Add(new StockLevel { VariantId = _mug, OnHand = 5, UpdatedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync();
        _owner = await db.Employees.SingleAsync(e => e.Id == WellKnownIds.DemoOwner);
        _cashier = await db.Employees.SingleAsync(e => e.Id == WellKnownIds.DemoCashier);
        _session.SetTerminalContext(
            await db.Merchants.SingleAsync(), await db.Locations.SingleAsync(), await db.Terminals.SingleAsync());
        _session.SignIn(_cashier);

        // The shell gets its own session that is never activated.
        var terminal = new TerminalSession(new InMemorySecretStore());
        _shell = new MainViewModel(new Belrorel.Pos.Client.Windows.Sync.SyncStatus(),
            new CatalogSyncService(null!, null!, terminal, new LocalTaxRates(), NullLogger<CatalogSyncService>.Instance),
            terminal);
        // Screens navigate back to the sale screen, so the container can make a real one.
        var services = new ServiceCollection();
        // SaleViewModel is transient, so each navigation back to the sale screen gets a new one.
        // NavigationService is a singleton built from the provider so it can resolve that screen.
        services.AddTransient(sp => new SaleViewModel(Db(), NoTaxRates.Instance, _session,
            sp.GetRequiredService<NavigationService>(), _ => null!, _ => null!, _ => null!));
        services.AddSingleton(sp => new NavigationService(sp, _shell));
        _services = services.BuildServiceProvider();
        _navigation = _services.GetRequiredService<NavigationService>();
    }

    /// <summary>
    /// The provider is disposed first, then pooled connections are closed so the file can be
    /// deleted. An IOException on delete is ignored.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { File.Delete(_path); } catch (IOException) { }
    }

    [Fact]
    public async Task Opening_a_shift_with_a_counted_float_queues_its_create_row()
    {
        var vm = new OpenShiftViewModel(new ShiftService(Db(), _session), _session, _navigation);
        Assert.True(vm.CountByDenomination);
        // 5 × $20 notes make 100.00 and 4 × 25¢ make 1.00, so the float reads 101.00.
        vm.Count.Rows.Single(r => r.Denomination.ValueMinor == 2000 && r.Denomination.Kind == "note").CountText = "5";
        vm.Count.Rows.Single(r => r.Denomination.ValueMinor == 25).CountText = "4";
        Assert.Equal("101.00", vm.FloatText);

        await vm.OpenCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.IsType<SaleViewModel>(_shell.CurrentViewModel);
        var shift = _session.CurrentShift!;
        Assert.Equal(Usd(10100), shift.OpeningFloat);
        await using var db = Db();
        var row = await db.OutboxEntries.SingleAsync();
        // Opening queues one Pending Shift Create row for the shifts endpoint.
        Assert.Equal(("Shift", "Create", "/api/v1/shifts", OutboxStatus.Pending), (row.EntityType, row.Operation, row.Endpoint, row.Status));
        var request = OutboxJson.Deserialize<ShiftSyncRequest>(row.Payload)!;
        Assert.Equal((shift.Id.ToString(), 10100L), (request.Id, request.OpeningFloatMinor));
        // Only the two denominations with counts are sent.
        Assert.Equal(2, request.OpeningDenominations!.Count);
        Assert.NotNull((await db.ShiftDenominationCounts.SingleAsync()).OpeningJson);

        // A count that does not add up is refused before anything else, and the terminal keeps
        // its one open shift.
        var service = new ShiftService(Db(), _session);
        // 4 × 20.00 is 80.00, which doesn't match the declared 100.00, so the service refuses the
        // count.
        var wrong = new[] { new DenominationCountDto { Kind = "note", ValueMinor = 2000, Count = 4 } };
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => service.OpenShiftAsync(Usd(10000), null, default, wrong));
        Assert.Contains("add up to", mismatch.Message);
        // A plain float of 50 is refused because the shift opened above is still open.
        var second = new OpenShiftViewModel(service, _session, _navigation) { CountByDenomination = false, FloatText = "50" };
        await second.OpenCommand.ExecuteAsync(null);
        Assert.Contains("already has an open shift", second.ErrorMessage);
    }

    [Fact]
    public async Task A_pay_out_needs_a_manager_and_is_recorded_with_its_approver()
    {
        var shift = await OpenShiftAsync(10000);
        var vm = CashEvent(CashEventType.PayOut);
        vm.AmountText = "20.00";
        vm.Reason = "Window cleaner";

        // The approver still answers null, so the pay out is refused and nothing is recorded.
        await vm.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Manager approval required.", vm.ErrorMessage);
        Assert.False(vm.IsRecorded);

        _approver.Answer = _owner.Id;
        await vm.ConfirmCommand.ExecuteAsync(null);
        Assert.True(vm.IsRecorded);
        // One refused ask plus one approved ask makes two.
        Assert.Equal(2, _approver.Asked);

        // A drop needs no approval.
        var drop = CashEvent(CashEventType.Drop);
        drop.AmountText = "50";
        await drop.ConfirmCommand.ExecuteAsync(null);
        Assert.True(drop.IsRecorded);
        // The drop leaves the ask count at two.
        Assert.Equal(2, _approver.Asked);

        await using var db = Db();
        var payOut = await db.CashEvents.SingleAsync(e => e.EventType == CashEventType.PayOut);
        Assert.Equal((Usd(2000), _cashier.Id, "Window cleaner"), (payOut.Amount, payOut.EmployeeId, payOut.Reason));
        Assert.Equal(_owner.Id, (await db.CashEventApprovals.SingleAsync()).ApprovedByEmployeeId);
        // The newest Update row, taken by SequenceNumber, carries the shift with its pay out and
        // the approver's id.
        var update = (await db.OutboxEntries.Where(e => e.Operation == "Update").ToListAsync()).MaxBy(e => e.SequenceNumber)!;
        var sent = OutboxJson.Deserialize<ShiftSyncRequest>(update.Payload)!;
        Assert.Equal(shift.Id.ToString(), sent.Id);
        Assert.Equal(_owner.Id.ToString(), sent.CashEvents.Single(e => e.EventType == "PayOut").ApprovedByEmployeeId);
    }

    [Fact]
    public async Task A_no_sale_records_a_zero_event_and_opens_the_drawer()
    {
        await OpenShiftAsync(10000);
        // The drawer fails its first open and succeeds from then on.
        var printer = new Drawer { Fails = 1 };
        var vm = CashEvent(CashEventType.NoSale, printer);
        // A no sale takes no amount.
        Assert.False(vm.AmountVisible);

        // A cashier needs a manager; the drawer fails once and Retry opens it without recording
        // the event again.
        _approver.Answer = _owner.Id;
        await vm.ConfirmCommand.ExecuteAsync(null);
        Assert.True(vm.IsRecorded);
        Assert.Contains("drawer didn't open", vm.ErrorMessage);
        await vm.RetryDrawerCommand.ExecuteAsync(null);
        // The failed open plus Retry makes two opens. The cashier's approval was asked only once.
        Assert.Equal((2, 1), (printer.Opens, _approver.Asked));
        Assert.IsType<SaleViewModel>(_shell.CurrentViewModel);

        // An owner or a manager opens it alone.
        _session.SignIn(_owner);
        var alone = CashEvent(CashEventType.NoSale, printer);
        await alone.ConfirmCommand.ExecuteAsync(null);
        Assert.Null(alone.ErrorMessage);
        Assert.Equal((3, 1), (printer.Opens, _approver.Asked));
        await using var db = Db();
        // A manager is added using the owner's PIN hash and salt. Signed in as the manager, the no
        // sale needs no approval.
        var manager = new Employee
        {
            Id = EmployeeId.New(), MerchantId = _owner.MerchantId, DisplayName = "Manager", Role = EmployeeRole.Manager,
            PinHash = _owner.PinHash, PinSalt = _owner.PinSalt, CreatedAt = DateTimeOffset.UtcNow,
        };
        db.Employees.Add(manager);
        await db.SaveChangesAsync();
        _session.SignIn(manager);
        await CashEvent(CashEventType.NoSale, printer).ConfirmCommand.ExecuteAsync(null);
        Assert.Equal((4, 1), (printer.Opens, _approver.Asked));

        var noSales = await db.CashEvents.Where(e => e.EventType == CashEventType.NoSale).ToListAsync();
        // All three no sales are recorded at zero. They move no cash, so the expected closing
        // stays at the 100.00 float.
        Assert.Equal(3, noSales.Count);
        Assert.All(noSales, e => Assert.Equal(0, e.Amount.MinorUnits));
        var report = await new ShiftService(db, _session).BuildXReportAsync(_session.CurrentShift!);
        Assert.Equal((3, Usd(10000)), (report.NoSaleCount, report.Cash.ExpectedClosing));
    }

    [Fact]
    public async Task X_report_follows_sales_refunds_and_events_and_closing_gives_the_variance_and_a_timed_z_report()
    {
        var shift = await OpenShiftAsync(10000);
        // 3 × 10.00 in cash on this shift. Refunding one unit then returns 10.00 in cash.
        var sale = await SeedSaleAsync(3, 1000, TenderType.Cash, shiftId: shift.Id);
        await RefundAsync(sale, 1);
        var service = new ShiftService(Db(), _session);
        await service.RecordCashEventAsync(shift, CashEventType.PayIn, Usd(500), "Change", approvedBy: _owner.Id);
        await service.RecordCashEventAsync(shift, CashEventType.PayOut, Usd(200), "Milk", approvedBy: _owner.Id);
        await service.RecordCashEventAsync(shift, CashEventType.Drop, Usd(1000), null);
        // Training events stay out of the report.
        _session.SetTrainingMode(true);
        await service.RecordCashEventAsync(shift, CashEventType.PayIn, Usd(9999), "practice");
        _session.SetTrainingMode(false);

        ZReport? z = null;
        // The Z report screen factory also stores the report in z for the checks after closing.
        var close = new CloseShiftViewModel(service, _session, _navigation, r => new ZReportViewModel(z = r, _navigation));
        await close.InitializeAsync();
        // 100.00 + 30.00 cash sales − 10.00 cash refund + 5.00 in − 2.00 out − 10.00 dropped.
        Assert.Equal(Usd(11300).ToString(), close.ExpectedText);
        // Counted: 5 × $20 + 1 × $10 + 10 × 25¢ = 112.50.
        close.Count.Rows.Single(r => r.Denomination.ValueMinor == 2000).CountText = "5";
        close.Count.Rows.Single(r => r.Denomination.ValueMinor == 1000).CountText = "1";
        close.Count.Rows.Single(r => r.Denomination.ValueMinor == 25).CountText = "10";
        Assert.Equal("112.50", close.CountedText);
        // Counted 112.50 minus expected 113.00 gives −0.50, labelled Short.
        Assert.Equal((Usd(-50).ToString(), "Short"), (close.VarianceText, close.VarianceLabel));

        await close.CloseCommand.ExecuteAsync(null);

        Assert.Null(close.ErrorMessage);
        Assert.NotNull(z);
        // The Z report holds cash sales of 30.00, refunds of 10.00, a counted closing of 112.50
        // and the variance of −0.50, with one sale and one refund.
        Assert.Equal((Usd(3000), Usd(1000), Usd(11250), Usd(-50)), (z.Cash.CashSales, z.Cash.CashRefunds, z.Cash.CountedClosing, z.Cash.Variance));
        Assert.Equal((1, 1), (z.Sales.Count, z.Refunds.Count));
        Assert.NotNull(z.ClosedAt);
        Assert.Equal(_cashier.Id, z.ClosedByEmployeeId);
        var screen = Assert.IsType<ZReportViewModel>(_shell.CurrentViewModel);
        // A set closing time shows as text, not the dash placeholder.
        Assert.NotEqual("—", screen.ClosedAtText);
        // The printed Z report lists the counted denominations, such as the ten quarters.
        var printed = Encoding.ASCII.GetString(EscPosReportFormatter.FormatShiftReport(z, ShiftReportKind.Z, PrintHeaders.From(_session)));
        Assert.Contains("10 x 25c coin", printed);
        Assert.Null(_session.CurrentShift);

        await using var db = Db();
        var stored = await db.Shifts.Include(s => s.CashEvents).SingleAsync();
        Assert.Equal((z.ClosedAt, Usd(-50)), (stored.ClosedAt, stored.VarianceAmount));
        // Closing records a Closing cash event for the counted 112.50, and queues a Close row
        // carrying the variance.
        Assert.Equal(Usd(11250), stored.CashEvents.Single(e => e.EventType == CashEventType.Closing).Amount);
        var closeRow = await db.OutboxEntries.SingleAsync(e => e.Operation == "Close");
        Assert.Equal(-50, OutboxJson.Deserialize<ShiftSyncRequest>(closeRow.Payload)!.VarianceMinor);
        // Closing an already closed shift throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ShiftService(db, _session).CloseShiftAsync(stored, Usd(0), null));
    }

    [Fact]
    public async Task Two_of_three_units_go_back_to_cash_and_the_caps_hold_on_a_second_refund()
    {
        var sale = await SeedSaleAsync(3, 1000, TenderType.Cash);
        // The lookup finds the sale by its formatted receipt number and opens the building screen
        // through Building.
        var lookup = new RefundLookupViewModel(Db(), _session, _navigation, Building)
        {
            ReceiptNumberText = ReceiptNumbers.Format(sale.ReceiptNumber),
        };
        await lookup.FindCommand.ExecuteAsync(null);
        var building = Assert.IsType<RefundBuildingViewModel>(_shell.CurrentViewModel);
        var row = building.Lines.Single();
        row.RefundQuantity = 2;
        row.Restock = true;
        // Continue stays disabled until a reason is chosen.
        Assert.False(building.CanContinue);
        building.SelectedReason = RefundReasons.Find("defective");
        Assert.Equal(Usd(2000).ToString(), building.TotalText);
        // The first save fails; the retry must not save the refund twice.
        _failSaves = 1;
        // Continue opens the completion screen. A cash-only sale with no customer offers cash and
        // nothing else.
        building.ContinueCommand.Execute(null);
        var completion = Assert.IsType<RefundCompletionViewModel>(_shell.CurrentViewModel);
        Assert.True(completion.RefundToCash);
        Assert.False(completion.CanRefundToCard || completion.CanRefundToStoreCredit);
        Assert.Equal("Store credit needs a customer: this sale had none.", completion.StoreCreditUnavailableText);

        await completion.CompleteCommand.ExecuteAsync(null);
        // The first Complete hits the failing save. The second Complete must record the refund
        // only once, as the single refund and outbox row below show.
        Assert.StartsWith("Could not complete refund", completion.ErrorMessage);
        await completion.CompleteCommand.ExecuteAsync(null);

        Assert.True(completion.IsCompleted);
        Assert.Contains("$20.00 cash returned", completion.ConfirmationText);
        await using (var db = Db())
        {
            var refund = await db.Refunds.Include(r => r.LineItems).Include(r => r.Payments).SingleAsync();
            Assert.Equal((Usd(2000), 2), (refund.Total, refund.LineItems.Single().Quantity));
            Assert.Equal((TenderType.Cash, Usd(2000)), (refund.Payments.Single().TenderType, refund.Payments.Single().Amount));
            Assert.Equal("defective", (await db.RefundExtras.SingleAsync()).ReasonCode);
            // Restocking two mugs moves stock from 5 to 7.
            Assert.Equal(7, (await db.StockLevels.SingleAsync()).OnHand);
            var row2 = await db.OutboxEntries.SingleAsync();
            Assert.Equal(("Refund", OutboxStatus.Pending, refund.IdempotencyKey), (row2.EntityType, row2.Status, row2.IdempotencyKey));
        }

        await lookup.LoadRecentSalesAsync();
        // The recent sales list marks the sale as partly refunded, with its reason.
        Assert.Equal(("Partly refunded", "(Defective)"), (lookup.RecentSales.Single().RefundState, lookup.RecentSales.Single().RefundReasonText));
        await lookup.FindCommand.ExecuteAsync(null);
        var again = Assert.IsType<RefundBuildingViewModel>(_shell.CurrentViewModel).Lines.Single();
        // 3 sold − 2 refunded leaves 1. Asking for 2 is held to 1.
        Assert.Equal(("1 of 3", 1), (again.RemainingDisplay, again.MaxRefundable));
        again.RefundQuantity = 2;
        Assert.Equal(1, again.RefundQuantity);
    }

    [Fact]
    public async Task A_card_refund_goes_through_the_server_rejected_unknown_then_recorded()
    {
        // A card sale of 2 × 20.00. The server answers in order: declined (402), unavailable
        // (503), then success echoing the request.
        var sale = await SeedSaleAsync(2, 2000, TenderType.Card, "pi_123");
        _server.Answers.Enqueue((HttpStatusCode.PaymentRequired, """{"error":"card_refund_declined","detail":"The card refund was declined."}"""));
        _server.Answers.Enqueue((HttpStatusCode.ServiceUnavailable, ""));
        _server.Answers.Enqueue((HttpStatusCode.OK, null));

        var b = Building(sale);
        b.Lines.Single().RefundQuantity = 2;
        b.SelectedReason = RefundReasons.Find("changed_mind");
        var c = Completion(b);
        Assert.True(c.RefundToCard);
        Assert.Equal(Usd(4000), c.CardAmount);

        await c.CompleteCommand.ExecuteAsync(null);
        // The 402 body's detail is shown with an offer to refund in cash.
        Assert.Equal("The card refund was declined. You can refund in cash instead.", c.ErrorMessage);
        await c.CompleteCommand.ExecuteAsync(null);
        // The 503 is an unknown outcome, and the screen says it won't refund twice.
        Assert.Contains("won't refund twice", c.ErrorMessage);
        await c.CompleteCommand.ExecuteAsync(null);

        Assert.True(c.IsCompleted);
        // A rejection starts over with a new key; an unknown outcome resends the same request.
        Assert.Equal(3, _server.Keys.Count);
        Assert.NotEqual(_server.Keys[0], _server.Keys[1]);
        Assert.Equal(_server.Keys[1], _server.Keys[2]);
        await using var db = Db();
        var refund = await db.Refunds.Include(r => r.Payments).SingleAsync();
        var leg = refund.Payments.Single();
        // The card leg stores the server's re_9 reference and points back at the original card
        // payment.
        Assert.Equal((TenderType.Card, "Succeeded", "re_9"), (leg.TenderType, leg.Status, leg.ProcessorReference));
        Assert.Equal(sale.Payments.Single().Id, leg.OriginalPaymentId);
        // The server answered at once, so both the refund and its outbox row are already Synced.
        Assert.Equal(Belrorel.Pos.Domain.Common.SyncStatus.Synced, refund.SyncStatus);
        Assert.Equal(_server.Keys[2], refund.IdempotencyKey.ToString());
        var outbox = await db.OutboxEntries.SingleAsync();
        Assert.Equal(OutboxStatus.Synced, outbox.Status);
        Assert.NotNull(outbox.SyncedAt);

        // Nothing is left on the card now, and in training no card or stored value is offered.
        Assert.False(Completion(Building(sale)).CanRefundToCard);
        // A second card sale in training mode is offered only cash.
        var other = await SeedSaleAsync(1, 500, TenderType.Card, "pi_456");
        _session.SetTrainingMode(true);
        var training = Completion(Building(other));
        Assert.Equal((false, false, true), (training.CanRefundToCard, training.RefundToCard, training.RefundToCash));
        Assert.False(training.CanRefundToStoreCredit || training.CanRefundToGiftCard);
    }

    [Fact]
    public async Task An_exchange_hands_its_credit_to_a_new_sale_and_settles_against_it()
    {
        // Returning 2 × 10.00 gives an exchange credit of 20.00.
        var original = await SeedSaleAsync(2, 1000, TenderType.Cash);
        var b = Building(original);
        b.Lines.Single().RefundQuantity = 2;
        b.SelectedReason = RefundReasons.Find("wrong_item");
        var c = Completion(b);

        // The exchange saves no refund yet. It returns to the sale screen carrying the credit.
        await c.ExchangeCommand.ExecuteAsync(null);

        Assert.Null(c.ErrorMessage);
        var saleScreen = Assert.IsType<SaleViewModel>(_shell.CurrentViewModel);
        var credit = saleScreen.Exchange!;
        Assert.Equal((Usd(2000), "wrong_item"), (credit.Amount, credit.ReasonCode));
        await using var db = Db();
        Assert.Empty(await db.Refunds.ToListAsync());

        // A 15.00 sale with no tender is added to db without being saved.
        var sale = await SeedSaleAsync(1, 1500, null, db: db);
        // Of the 20.00 credit, 15.00 pays the new sale and the other 5.00 goes to store credit.
        // The single save that follows stores the sale and the refund together.
        await credit.SettleAsync(sale, credit.AppliedTo(sale.Total), db, DateTimeOffset.UtcNow);
        await db.SaveChangesAsync();

        await using var check = Db();
        var refund = await check.Refunds.Include(r => r.Payments).SingleAsync();
        Assert.Equal(original.Id, refund.OriginalTransactionId);
        var exchange = refund.Payments.Single(p => p.TenderType == TenderType.Exchange);
        Assert.Equal((Usd(1500), sale.Id.ToString()), (exchange.Amount, exchange.ProcessorReference));
        Assert.Equal(Usd(500), refund.Payments.Single(p => p.TenderType == TenderType.StoreCredit).Amount);
        var paid = await check.TransactionPayments.SingleAsync(p => p.TransactionId == sale.Id);
        // The sale's exchange payment points at the refund, and the refund's exchange leg points
        // at the sale.
        Assert.Equal((TenderType.Exchange, refund.Id.ToString()), (paid.TenderType, paid.ProcessorReference));
        Assert.Single(await check.OutboxEntries.Where(e => e.EntityType == "Refund").ToListAsync());
    }

    // ── helpers ──────────────────────────────────────────────────────────────────────────────

    private int _failSaves;

    /// <summary>
    /// Sums the quantities already refunded for each original line of the sale, skipping rows with
    /// no original line. The building screen uses these sums to cap what can still be refunded.
    /// ToList runs the query before grouping, so the grouping happens in memory.
    /// </summary>
    private RefundBuildingViewModel Building(Transaction sale)
    {
        using var db = Db();
        var already = db.RefundLineItems.AsNoTracking()
            .Where(r => r.Refund.OriginalTransactionId == sale.Id && r.OriginalLineItemId != null)
            .Select(r => new { r.OriginalLineItemId, r.Quantity }).ToList()
            .GroupBy(r => r.OriginalLineItemId!.Value).ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity));
        return new RefundBuildingViewModel(sale, already, _navigation, Completion);
    }

    private RefundCompletionViewModel Completion(RefundBuildingViewModel building)
    {
        // The completion screen keeps this context, which has the FailingSave interceptor. The
        // manager override factory throws because no dialog can be shown here.
        var db = Db(new FailingSave(this));
        return new RefundCompletionViewModel(building, db, _session, _navigation,
            new ManagerOverrideService(() => throw new InvalidOperationException("no dialog in tests")),
            new RefundsApiClient(_server), CardRefundSource.Find(db, building.OriginalTransaction));
    }

    /// <summary>
    /// Refunds a number of units in cash for the damaged reason. If completion fails, the assertion
    /// shows the screen's error.
    /// </summary>
    private async Task RefundAsync(Transaction sale, int quantity)
    {
        var b = Building(sale);
        b.Lines.Single().RefundQuantity = quantity;
        b.SelectedReason = RefundReasons.Find("damaged");
        var c = Completion(b);
        await c.CompleteCommand.ExecuteAsync(null);
        Assert.True(c.IsCompleted, c.ErrorMessage);
    }

    private CashEventViewModel CashEvent(CashEventType type, IPrinterService? printer = null)
    {
        // SetContext sets which cash event the screen records, such as pay out, drop or no sale.
        var vm = new CashEventViewModel(new ShiftService(Db(), _session), _session, _navigation, _approver, printer);
        vm.SetContext(type);
        return vm;
    }

    /// <summary>
    /// Opens a shift with a plain float and no denomination count.
    /// </summary>
    private Task<Belrorel.Pos.Domain.Shifts.Shift> OpenShiftAsync(long floatMinor) =>
        new ShiftService(Db(), _session).OpenShiftAsync(Usd(floatMinor), null);

    /// <summary>A completed sale of one mug line, paid in full with one tender (none for an exchange).</summary>
    private async Task<Transaction> SeedSaleAsync(
        int quantity, long unitMinor, TenderType? tender, string? processorReference = null,
        ShiftId? shiftId = null, ClientDbContext? db = null)
    {
        // When the caller passes a context, the sale is only added to it, and the caller saves it.
        // The exchange test relies on this to save the sale together with its settlement.
        var own = db is null;
        db ??= Db();
        var now = DateTimeOffset.UtcNow;
        var id = TransactionId.New();
        var total = Usd(quantity * unitMinor);
        var sale = new Transaction
        {
            Id = id, MerchantId = _session.CurrentMerchant!.Id, LocationId = _session.CurrentLocation!.Id,
            TerminalId = _session.CurrentTerminal!.Id, EmployeeId = _cashier.Id, ShiftId = shiftId,
            ReceiptNumber = await LocalNumbers.NextReceiptNumberAsync(db, _session.CurrentTerminal),
            Subtotal = total, DiscountTotal = Usd(0), TaxTotal = Usd(0), TipTotal = Usd(0), Total = total,
            ClientRecordedAt = now, IdempotencyKey = IdempotencyKey.New(),
        };
        sale.LineItems.Add(new TransactionLineItem
        {
            Id = TransactionLineItemId.New(), TransactionId = id, ProductId = ProductId.New(), VariantId = _mug,
            ProductNameSnapshot = "Mug", VariantSkuSnapshot = "MUG", Quantity = quantity, UnitPrice = Usd(unitMinor),
            LineSubtotal = total, LineDiscountTotal = Usd(0), LineTaxTotal = Usd(0), LineTotal = total,
        });
        // A null tender, used for an exchange, adds no payment.
        if (tender is { } t)
        {
            sale.Payments.Add(new TransactionPayment
            {
                Id = TransactionPaymentId.New(), TransactionId = id, TenderType = t, Amount = total,
                TipAmount = Usd(0), ChangeGiven = Usd(0), Status = "Captured", ProcessorReference = processorReference,
                CardBrandSnapshot = t == TenderType.Card ? "visa" : null, CardLast4Snapshot = t == TenderType.Card ? "4242" : null,
                IdempotencyKey = IdempotencyKey.New(), RecordedAt = now,
            });
        }
        db.Transactions.Add(sale);
        if (own)
        {
            await db.SaveChangesAsync();
            await db.DisposeAsync();
        }
        return sale;
    }

    /// <summary>
    /// Works like the cash interceptor: while _failSaves is positive, the save throws, and the
    /// counter drops on every save.
    /// </summary>
    private sealed class FailingSave(RefundAndShiftTests owner) : SaveChangesInterceptor
    {
        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
            DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default) =>
            owner._failSaves-- > 0 ? throw new DbUpdateException("disk full") : ValueTask.FromResult(result);
    }

    private sealed class Approver : IManagerApproval
    {
        public EmployeeId? Answer { get; set; }
        public int Asked { get; private set; }

        /// <summary>
        /// Counts every request and returns Answer. A null answer means no approval.
        /// </summary>
        public EmployeeId? RequestApproval(string reasonText)
        {
            Asked++;
            return Answer;
        }
    }

    /// <summary>A printer whose drawer fails the first <see cref="Fails"/> times.</summary>
    private sealed class Drawer : IPrinterService
    {
        public int Fails { get; set; }
        public int Opens { get; private set; }
        public PrinterSettings Settings { get; } = new() { OpenDrawerOnCash = false, AutoPrint = false };
        public string DisplayName => "test drawer";
        /// <summary>
        /// Subscribing and unsubscribing do nothing.
        /// </summary>
        public event EventHandler<PrintResult>? JobFinished { add { } remove { } }

        public Task<PrintResult> OpenDrawerAsync(PrinterSettings? settings = null, CancellationToken cancellationToken = default)
        {
            Opens++;
            // Fails is decremented on every open. From 1, the first open returns "Cover open." and
            // later opens succeed.
            return Task.FromResult(Fails-- > 0 ? PrintResult.Failure("Cover open.") : PrintResult.Success("drawer"));
        }

        /// <summary>
        /// The remaining members throw, because these tests only open the drawer.
        /// </summary>
        public Task<PrintResult> PrintReceiptAsync(ReceiptDocument document, bool openDrawer = false, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PrintResult> PrintShiftReportAsync(ZReport report, ShiftReportKind kind, PrintHeader header, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PrintResult> PrintTestPageAsync(PrintHeader header, PrinterSettings? settings, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PrinterStatus> CheckStatusAsync(PrinterSettings settings, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>The refunds endpoint: answers from a queue; a null body echoes the card legs as succeeded.</summary>
    private sealed class RefundsServer : HttpMessageHandler, IHttpClientFactory
    {
        public Queue<(HttpStatusCode Status, string? Body)> Answers { get; } = new();
        public List<string> Keys { get; } = [];

        public HttpClient CreateClient(string name) => new(this, false) { BaseAddress = new Uri("https://127.0.0.1/") };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Any request to another path fails the test. Every Idempotency-Key is recorded for
            // the key checks.
            Assert.Equal("/api/v1/refunds", request.RequestUri!.AbsolutePath);
            Keys.Add(request.Headers.GetValues("Idempotency-Key").Single());
            var sent = JsonSerializer.Deserialize<RefundSyncRequest>(
                await request.Content!.ReadAsStringAsync(cancellationToken), OutboxJson.Options)!;
            // Answers are used in queue order. A request beyond the queued answers throws
            // InvalidOperationException from Dequeue.
            var (status, body) = Answers.Dequeue();
            // A null body becomes a success response that echoes each requested payment as
            // Succeeded with reference re_9.
            body ??= JsonSerializer.Serialize(new RefundSyncResponse
            {
                Id = sent.Id, RefundNumber = sent.RefundNumber, ServerRecordedAt = DateTimeOffset.UtcNow,
                Payments = [.. sent.Payments.Select(p => new RefundPaymentResultDto
                {
                    Id = p.Id, TenderType = p.TenderType, Amount = p.Amount, Status = "Succeeded", ProcessorReference = "re_9",
                })],
            }, OutboxJson.Options);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }
}
