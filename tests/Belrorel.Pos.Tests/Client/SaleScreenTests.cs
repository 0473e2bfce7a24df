/*
 * The sale screen through SaleViewModel with the till's own database file, stores,
 * audit log, PIN check and dialog view models. The prompts are answered by the test through those
 * dialog view models, so no System.Windows path runs; the till API is the real client over a fake
 * HTTP handler.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Customers;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Belrorel.Pos.Tests.Client;

/// <summary>
/// Drives the sale screen end to end against a SQLite file, with every dialog answered by Prompts
/// and every server call answered by FakeServer. xUnit builds a fresh instance, and so a fresh
/// database file, for each test.
/// </summary>
public sealed class SaleScreenTests : IAsyncLifetime
{
    /// <summary>
    /// Registered in InitializeAsync to the coffee variant, so scanning it adds Coffee at $3.50.
    /// </summary>
    private const string CoffeeBarcode = "0123456789012";
    /// <summary>
    /// Registered to the Misc variant, whose product has an open price, so scanning it raises the
    /// price prompt.
    /// </summary>
    private const string MiscBarcode = "2000000000017";

    /// <summary>
    /// Each instance gets its own file name, so tests never share a database; DisposeAsync deletes
    /// the file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"sale-{Guid.NewGuid():N}.db");
    private readonly SessionState _session = new();
    /// <summary>
    /// Every screen opened by a test shares this session, so a subscription set before OpenAsync
    /// carries into each new screen.
    /// </summary>
    private readonly TerminalSession _terminal = new(new InMemorySecretStore());
    /// <summary>
    /// Prompts needs this instance to open contexts, and a field initializer cannot use this, so
    /// the constructor assigns it.
    /// </summary>
    private readonly Prompts _prompts;
    private readonly FakeServer _server = new();
    /// <summary>
    /// Every screen from OpenAsync is recorded here so DisposeAsync can dispose it, including
    /// screens a test has already disposed itself.
    /// </summary>
    private readonly List<SaleViewModel> _opened = [];
    /// <summary>
    /// Assigned in InitializeAsync; the restart test swaps in a second store over the same file to
    /// stand for a relaunch.
    /// </summary>
    private CurrentSaleStore _store = null!;
    private MainViewModel _shell = null!;
    /// <summary>
    /// Kept so the restart test can build priced lines that carry the real product and variant ids.
    /// </summary>
    private ProductVariant _coffee = null!;

    public SaleScreenTests() => _prompts = new Prompts(this);

    /// <summary>
    /// Every call opens a new context over the same file, and the caller disposes it; passed as a
    /// method group, it also serves as the factory for the store and the audit log.
    /// </summary>
    private ClientDbContext Db() =>
        new(new DbContextOptionsBuilder<ClientDbContext>().UseSqlite($"Data Source={_path}").Options);

    /// <summary>
    /// Builds the schema and seed data, adds a small catalog and quick-key layout, then signs in
    /// the cashier and activates the terminal.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var db = Db();
        await ClientDatabaseInitializer.InitializeAsync(db, NullLogger.Instance);
        await ClientSeedData.EnsureSeededAsync(db);
        var now = DateTimeOffset.UtcNow;
        var merchant = WellKnownIds.DemoMerchant;
        var drinks = new Category { Id = CategoryId.New(), MerchantId = merchant, Name = "Drinks", CreatedAt = now };
        db.Add(drinks);
        // Prices are in minor units, so 350 is $3.50; the SKU is the upper-cased name.
        Product Product(string name, long price) => new()
        {
            Id = ProductId.New(), MerchantId = merchant, Name = name, Sku = name.ToUpperInvariant(),
            BasePrice = Money.Usd(price), Type = ProductType.Physical, CategoryId = drinks.Id, CreatedAt = now,
        };
        // A null price leaves PriceOverride empty; OptionValuesJson holds the option pairs the
        // variant picker offers.
        ProductVariant Variant(Product p, string sku, long? price = null, string? options = null) => new()
        {
            Id = ProductVariantId.New(), ProductId = p.Id, Sku = sku,
            PriceOverride = price is { } v ? Money.Usd(v) : null, OptionValuesJson = options, CreatedAt = now,
        };
        var coffee = Product("Coffee", 350);
        var tee = Product("Tee", 1500);
        // A zero base price together with the OpenPriceProducts row below makes Misc an
        // enter-your-own-price item.
        var misc = Product("Misc", 0);
        var coffeeCup = Variant(coffee, "COF-1");
        var blueMedium = Variant(tee, "TEE-BM", options: """{"Colour":"Blue","Size":"M"}""");
        // Red/L overrides the Tee's 1500 with 1700, which is the $17.00 the quick-key test expects
        // after picking Red and L.
        var redLarge = Variant(tee, "TEE-RL", 1700, """{"Colour":"Red","Size":"L"}""");
        var miscItem = Variant(misc, "MISC-1");
        _coffee = coffeeCup;
        db.AddRange(coffee, tee, misc, coffeeCup, blueMedium, redLarge, miscItem);
        db.AddRange(
            new ProductBarcode { Id = ProductBarcodeId.New(), VariantId = coffeeCup.Id, Barcode = CoffeeBarcode, Symbology = BarcodeSymbology.Ean13, CreatedAt = now },
            new ProductBarcode { Id = ProductBarcodeId.New(), VariantId = miscItem.Id, Barcode = MiscBarcode, Symbology = BarcodeSymbology.Ean13, CreatedAt = now });
        // Five on hand for the coffee variant.
        db.StockLevels.Add(new StockLevel { VariantId = coffeeCup.Id, OnHand = 5, UpdatedAt = now });
        // The 100 to 5000 bounds appear as "$1.00 and $50.00" in the open-price error message.
        db.OpenPriceProducts.Add(new OpenPriceProduct { ProductId = misc.Id, MinMinor = 100, MaxMinor = 5000 });
        await db.SaveChangesAsync();
        // Quick keys refer to products by their string id; slot 0 is Coffee and slot 1 is Tee,
        // which has two variants.
        QuickKeySnapshot Key(int slot, Product p) => new()
        {
            Id = $"qk{slot}", Slot = slot, ProductId = p.Id.ToString(), Color = "blue", ColorHex = "#2563EB",
        };
        // One page named Counter on a 5 by 4 grid, stored under the till setting the screen reads
        // its layout from.
        await TillSetting.SetAsync(db, "quickkeys.layout", QuickKeys.Serialize(new QuickKeyLayoutSnapshot
        {
            LocationId = WellKnownIds.DemoLocation.ToString(), Columns = 5, Rows = 4,
            Pages = [new QuickKeyPageSnapshot { Id = "p1", Name = "Counter", Position = 0, Keys = [Key(0, coffee), Key(1, tee)] }],
        }));
        await db.SaveChangesAsync();

        // SingleAsync throws unless the seed left exactly one merchant, location and terminal.
        _session.SetTerminalContext(
            await db.Merchants.SingleAsync(), await db.Locations.SingleAsync(), await db.Terminals.SingleAsync());
        // The signed-in employee is the cashier, which is why the cashier's own PIN cannot approve
        // a discount.
        _session.SignIn(await db.Employees.SingleAsync(e => e.Id == WellKnownIds.DemoCashier));
        // Active here; the subscription test overrides it before it opens a screen.
        _terminal.OnActivated("credential", merchant, WellKnownIds.DemoWindowsTerminal, SubscriptionState.Active);
        // The store writes through new contexts from Db, so what it saves outlives any one screen.
        _store = new CurrentSaleStore(Db, Guid.NewGuid());
        // The shell has its own terminal session: its banner handler needs the WPF dispatcher.
        var shellTerminal = new TerminalSession(new InMemorySecretStore());
        // _shell.CurrentViewModel is where the payment test looks for the cash screen after
        // navigation.
        _shell = new MainViewModel(new Belrorel.Pos.Client.Windows.Sync.SyncStatus(),
            new CatalogSyncService(null!, null!, shellTerminal, new LocalTaxRates(), NullLogger<CatalogSyncService>.Instance),
            shellTerminal);
    }

    /// <summary>
    /// Clearing the SQLite pools closes the pooled connections that still hold the file open, so
    /// File.Delete can remove it.
    /// </summary>
    public Task DisposeAsync()
    {
        _opened.ForEach(vm => vm.Dispose());
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
        return Task.CompletedTask;
    }

    /// <summary>A sale screen as navigation shows it: activated, with its catalog loaded.</summary>
    private async Task<SaleViewModel> OpenAsync()
    {
        // Tax rates are loaded from this test's database before the screen that uses them is
        // built.
        var taxRates = new LocalTaxRates();
        await using (var db = Db())
        {
            await taxRates.ReloadAsync(db);
        }

        // _prompts answers every prompt interface; the cash-payment factory builds a real
        // CashPaymentViewModel over a new context; TillApiClient reaches the network only through
        // _server.
        var vm = new SaleViewModel(Db(), taxRates, _session, new NavigationService(null!, _shell),
            sale => new CashPaymentViewModel(sale, Db(), _session, new NavigationService(null!, _shell), (_, _) => null!),
            _ => null!, _ => null!,
            terminal: _terminal, managerOverride: _prompts, discountPrompt: _prompts, customerPrompt: _prompts,
            currentSale: _store, audit: new TillAuditLog(Db, _session), entryPrompt: _prompts,
            tillApi: new TillApiClient(_server), variantPrompt: _prompts);
        _opened.Add(vm);
        vm.OnActivated();
        // The screen's own reload loop (internal CatalogLoaded), awaited as navigation would not.
        await (Task)typeof(SaleViewModel).GetProperty("CatalogLoaded", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm)!;
        // Ensures the catalog really loaded, so later lookups by display name fail here rather
        // than somewhere less clear.
        Assert.NotEmpty(vm.Catalog);
        return vm;
    }

    /// <summary>
    /// Does what a barcode scanner does: it types the code, then presses Enter.
    /// </summary>
    private static void Scan(SaleViewModel vm, string code)
    {
        vm.SearchText = code;
        vm.SubmitSearchCommand.Execute(null);
    }

    [Fact]
    public async Task Scanning_and_searching_add_items_and_a_miss_keeps_the_text()
    {
        var vm = await OpenAsync();
        // Two scans of the same barcode, then one typed search, give the single line of quantity 3
        // asserted below.
        Scan(vm, CoffeeBarcode);
        Scan(vm, CoffeeBarcode);
        Assert.Equal("Added Coffee.", vm.ScanMessage);
        // A scan that adds an item clears the search box for the next scan.
        Assert.Equal(string.Empty, vm.SearchText);

        // Typing filters the list and clears the last scan's message; Enter takes the one match.
        vm.SearchText = "cof";
        Assert.Null(vm.ScanMessage);
        Assert.Equal("Coffee", Assert.Single(vm.Catalog).DisplayName);
        vm.SubmitSearchCommand.Execute(null);
        var line = Assert.Single(vm.Cart);
        // Three adds of the same variant merge into one line: 3 × $3.50 = $10.50.
        Assert.Equal(3, line.Quantity);
        Assert.Equal("$10.50", vm.TotalText);
        Assert.True(vm.CanPay);

        Scan(vm, "zzz");
        Assert.Equal("No item matches \"zzz\".", vm.ScanMessage);

        // A hit that adds nothing (its price prompt is cancelled) is not reported as added.
        _prompts.Amounts.Enqueue(null);
        Scan(vm, MiscBarcode);
        // Nothing was added, so the scanned code stays in the search box.
        Assert.Equal(MiscBarcode, vm.SearchText);
        Assert.NotEqual("Added Misc.", vm.ScanMessage);
        Assert.Single(vm.Cart);
    }

    [Fact]
    public async Task A_quick_key_adds_its_product_and_a_product_tile_asks_for_the_variant()
    {
        var vm = await OpenAsync();
        Assert.True(vm.ShowQuickKeys);
        Assert.True(Assert.Single(vm.QuickKeyPages).IsSelected);
        // Tile 0 is Coffee, a single-variant product, so it adds straight to the cart with no
        // picker.
        vm.PressQuickKeyCommand.Execute(vm.QuickKeyTiles[0]);
        Assert.True(vm.QuickKeyTiles[1].PicksVariant);
        // Each queued value selects the matching choice in the picker, giving the Red/L variant.
        _prompts.Choices.Enqueue(["Red", "L"]);
        vm.PressQuickKeyCommand.Execute(vm.QuickKeyTiles[1]);

        Assert.Equal(new[] { "Coffee", "Tee" }, vm.Cart.Select(l => l.Name));
        Assert.Equal("$17.00", vm.Cart[1].UnitPrice);

        // A cancelled pick adds nothing.
        _prompts.Choices.Enqueue([]);
        vm.PressQuickKeyCommand.Execute(vm.QuickKeyTiles[1]);
        Assert.Equal(2, vm.Cart.Count);
    }

    [Fact]
    public async Task An_open_price_line_takes_a_price_inside_its_range()
    {
        var vm = await OpenAsync();
        var misc = vm.Catalog.Single(i => i.DisplayName == "Misc");
        // A product with an open price shows this text instead of a price.
        Assert.Equal("Enter price", misc.DisplayPrice);

        // 99.00 is outside 1.00-50.00, so the entry box refuses it and the cashier cancels.
        _prompts.Amounts.Enqueue("99.00");
        vm.AddToCartCommand.Execute(misc);
        Assert.Empty(vm.Cart);
        // The refusal comes from EntryViewModel.TryConfirm, which Prompts records before returning
        // null.
        Assert.Equal("Enter a price between $1.00 and $50.00.", _prompts.LastError);

        _prompts.Amounts.Enqueue("12.50");
        vm.AddToCartCommand.Execute(misc);
        var line = Assert.Single(vm.Cart);
        Assert.Equal("$12.50", line.UnitPrice);
        Assert.Equal("Price entered", line.PriceNote);
        // An entered-price line may be renamed, which the test checks through CanRename.
        Assert.True(line.CanRename);
    }

    [Fact]
    public async Task A_cashier_discounts_a_line_and_the_order_with_a_managers_pin()
    {
        var vm = await OpenAsync();
        // Two coffees make a $7.00 merchandise total.
        Scan(vm, CoffeeBarcode);
        Scan(vm, CoffeeBarcode);
        // A gift card on the sale takes no part in the order discount.
        _prompts.Amounts.Enqueue("25.00");
        _prompts.Codes.Enqueue("ABCD-EFGH-1234");
        vm.SellGiftCardCommand.Execute(null);
        Assert.Equal(2, vm.Cart.Count);

        // The cashier's own PIN does not approve: nothing is taken off.
        _prompts.Discounts.Enqueue(d => { d.ValueText = "10"; d.Reason = "regular"; });
        _prompts.Pins.Enqueue(ClientSeedData.CashierPin);
        vm.DiscountLineCommand.Execute(vm.Cart[0]);
        Assert.False(vm.HasDiscount);

        _prompts.Discounts.Enqueue(d => { d.ValueText = "10"; d.Reason = "regular"; });
        _prompts.Pins.Enqueue(ClientSeedData.OwnerPin);
        vm.DiscountLineCommand.Execute(vm.Cart[0]);
        // 10% of $7.00 is $0.70, shown with its reason.
        Assert.Equal("−$0.70 · regular", vm.Cart[0].DiscountText);

        // The order discount is offered on 7.00 less the 0.70 line discount, without the card.
        _prompts.Discounts.Enqueue(d => { d.IsAmount = true; d.ValueText = "1.00"; });
        _prompts.Pins.Enqueue(ClientSeedData.OwnerPin);
        vm.DiscountOrderCommand.Execute(null);
        // $7.00 less $0.70 is $6.30; the $25.00 gift card is left out.
        Assert.Equal(Money.Usd(630), _prompts.LastAppliesTo);
        Assert.Equal("−$1.70", vm.DiscountText);
        // $7.00 − $0.70 − $1.00 + $25.00 gift card = $30.30.
        Assert.Equal("$30.30", vm.TotalText);

        // An amount above what it applies to is refused by the discount box.
        _prompts.Discounts.Enqueue(d => { d.IsAmount = true; d.ValueText = "80.00"; });
        vm.DiscountOrderCommand.Execute(null);
        Assert.Equal("Enter an amount from $0.01 to $6.30.", _prompts.LastError);

        await using var db = Db();
        var audits = await db.PendingAuditEvents.Select(e => e.EventJson).ToListAsync();
        // Only the two approved discounts count: the line discount and the $1.00 order discount,
        // each recorded against the owner.
        Assert.Equal(2, audits.Count(j => j.Contains("discount.applied") && j.Contains(WellKnownIds.DemoOwner.ToString())));
    }

    [Fact]
    public async Task A_parked_sale_resumes_with_its_customer_and_discount()
    {
        var vm = await OpenAsync();
        Scan(vm, CoffeeBarcode);
        await using (var db = Db())
        {
            // The customer is created in this test's database so the prompt can return a real
            // record.
            var (customer, _) = await new CustomerDirectory(db, _session).CreateAsync("Ann", "Lee", null, null);
            _prompts.Customer = customer;
        }
        vm.ChooseCustomerCommand.Execute(null);
        Assert.Equal("Ann Lee", vm.CustomerText);
        // Choosing the customer loads their store credit from the server.
        Assert.True(SpinWait.SpinUntil(() => vm.StoreCreditText == "Store credit $12.00", 5000));
        // Half off the one $3.50 coffee, which becomes the $1.75 checked after resuming.
        _prompts.Discounts.Enqueue(d => { d.ValueText = "50"; });
        _prompts.Pins.Enqueue(ClientSeedData.OwnerPin);
        vm.DiscountOrderCommand.Execute(null);

        await vm.ParkSaleCommand.ExecuteAsync(null);
        Assert.Empty(vm.Cart);
        Assert.False(vm.HasCustomer);
        Assert.Equal(1, vm.ParkedCount);
        // Parking also clears the saved sale in progress, so nothing would be restored on a
        // restart.
        Assert.Null(_store.Load());

        await vm.ResumeSaleCommand.ExecuteAsync(vm.ParkedSales[0]);
        Assert.Equal("Coffee", Assert.Single(vm.Cart).Name);
        Assert.Equal("Ann Lee", vm.CustomerText);
        Assert.Equal("$1.75", vm.TotalText);
        Assert.Equal(0, vm.ParkedCount);
    }

    [Fact]
    public async Task The_sale_in_progress_comes_back_in_a_new_screen_after_a_restart()
    {
        var vm = await OpenAsync();
        Scan(vm, CoffeeBarcode);
        _prompts.Amounts.Enqueue("12.50");
        vm.AddToCartCommand.Execute(vm.Catalog.Single(i => i.DisplayName == "Misc"));
        // Choosing the customer saves the sale by itself.
        await using (var db = Db())
        {
            // Choosing the customer makes the screen save the sale, so the Coffee and Misc lines
            // are saved with it.
            _prompts.Customer = (await new CustomerDirectory(db, _session).CreateAsync("Ann", "Lee", null, null)).Customer;
        }
        vm.ChooseCustomerCommand.Execute(null);
        vm.Dispose();

        // A new store over the same file stands in for a relaunch; the saved sale is still found.
        _store = new CurrentSaleStore(Db, Guid.NewGuid());
        var again = await OpenAsync();
        Assert.Equal(new[] { "Coffee", "Misc" }, again.Cart.Select(l => l.Name));
        // $3.50 Coffee + $12.50 Misc = $16.00.
        Assert.Equal("$16.00", again.TotalText);
        Assert.Equal("Ann Lee", again.CustomerText);
        Assert.Equal("Your sale in progress was restored.", again.ParkMessage);

        // A card payment whose recorded pricing cannot be replayed is restored line by line, not
        // left half replayed.
        var coffee = new PricedLine(_coffee.ProductId.ToString(), _coffee.Id.ToString(), "Coffee", "COF-1", null, 1, 350, null);
        var priced = new PricedSale("USD", [coffee, coffee with { ProductId = "bad" }], null, 1600, 0, 0, 1600);
        // SavePendingCard returns a bool, and the test asserts true before opening the next
        // screen.
        Assert.True(_store.SavePendingCard(new PendingCardPayment("pi_1", 1600, null, DateTimeOffset.UtcNow, "key", Sale: priced)));
        again.Dispose();
        var third = await OpenAsync();
        // The two lines and the $16.00 total come back from the saved sale, not from the priced
        // sale in the pending payment.
        Assert.Equal(2, third.Cart.Count);
        Assert.Equal("$16.00", third.TotalText);
        Assert.Equal(SaleViewModel.PendingCardMessage, third.ParkMessage);
    }

    [Fact]
    public async Task A_gift_card_pays_through_a_hold_and_a_refused_hold_says_why()
    {
        var vm = await OpenAsync();
        Scan(vm, CoffeeBarcode);
        // 200 is below the 350 FakeServer holds, so this hold is refused with 409 Conflict.
        _server.Available = 200;
        _prompts.Codes.Enqueue("abcd-efgh-4321");
        _prompts.Amounts.Enqueue("10.00");
        await vm.PayGiftCardCommand.ExecuteAsync(null);
        // The 200 available from the conflict body is shown to the cashier as $2.00.
        Assert.Equal("Only $2.00 is available.", vm.ParkMessage);
        Assert.False(vm.HasHeldTenders);

        _server.Available = 5000;
        _prompts.Codes.Enqueue("abcd-efgh-4321");
        _prompts.Amounts.Enqueue("10.00");
        await vm.PayGiftCardCommand.ExecuteAsync(null);
        // The entered $10.00 exceeds the $3.50 due, and the hold is for 350, the coffee's price.
        Assert.Equal("Gift card •••• 4321 pays $3.50.", vm.ParkMessage);
        // The code is sent upper-cased with its dashes removed: "abcd-efgh-4321" becomes
        // "ABCDEFGH4321".
        Assert.Contains("\"code\":\"ABCDEFGH4321\",\"amountMinor\":350", _server.HoldBody);
        Assert.NotNull(_server.IdempotencyKey);
        Assert.Equal("$0.00", vm.AmountDueText);
        Assert.Equal("−$3.50", Assert.Single(vm.HeldTenders).AmountText);

        // A held tender locks the cart, and the hold survives into a new screen.
        Scan(vm, CoffeeBarcode);
        Assert.Equal(SaleViewModel.HeldTenderLockedMessage, vm.ParkMessage);
        vm.Dispose();
        var again = await OpenAsync();
        // The hold is read back from the saved sale in the new screen.
        Assert.Equal(TenderType.GiftCard, Assert.Single(again.Held).TenderType);

        await again.RemoveHeldTenderCommand.ExecuteAsync(again.HeldTenders[0]);
        // hold_1 is the hold id FakeServer returned; releasing it puts the $3.50 back into the
        // amount due.
        Assert.Equal("/api/v1/holds/hold_1/release", _server.LastPath);
        Assert.Equal("$3.50", again.AmountDueText);
    }

    [Fact]
    public async Task An_inactive_subscription_stops_payment_until_it_is_active_again()
    {
        // Set before the screen opens, so the screen starts blocked.
        _terminal.SetSubscription(SubscriptionState.FromStatus("inactive", null));
        var vm = await OpenAsync();
        Scan(vm, CoffeeBarcode);
        Assert.True(vm.SalesBlocked);
        Assert.False(vm.CanPay);
        vm.PayCashCommand.Execute(null);
        // Blocked payment does not navigate, so the shell still shows nothing.
        Assert.Null(_shell.CurrentViewModel);
        vm.Dispose();

        _terminal.SetSubscription(SubscriptionState.Active);
        var again = await OpenAsync();
        Assert.True(again.CanPay);
        again.PayCashCommand.Execute(null);
        // Navigation put the cash screen into the shell, carrying the one coffee's total.
        Assert.Equal("$3.50", Assert.IsType<CashPaymentViewModel>(_shell.CurrentViewModel).TotalText);
    }

    /// <summary>
    /// The dialogs, answered by the test through the till's own dialog view models.
    /// </summary>
    private sealed class Prompts(SaleScreenTests owner) : IEntryPrompt, IDiscountPrompt, IVariantPrompt, IManagerApproval, ICustomerPrompt
    {
        /// <summary>
        /// Each queue feeds one prompt call in order; Dequeue throws if a test queued fewer answers
        /// than prompts raised.
        /// </summary>
        public Queue<string?> Amounts { get; } = new();
        public Queue<string> Codes { get; } = new();
        public Queue<Action<DiscountViewModel>> Discounts { get; } = new();
        public Queue<string[]> Choices { get; } = new();
        public Queue<string> Pins { get; } = new();
        /// <summary>
        /// Prompts hands back this customer whenever the customer prompt asks; it must be set
        /// first.
        /// </summary>
        public Domain.Customers.Customer? Customer { get; set; }
        public string? LastError { get; private set; }
        public Money? LastAppliesTo { get; private set; }

        /// <summary>
        /// Fills a real EntryViewModel and confirms it, so the till's own validation decides what
        /// is accepted.
        /// </summary>
        public EntryResult Ask(EntryRequest request)
        {
            if (Amounts.Dequeue() is not { } amount)
            {
                // A null amount stands for the cashier cancelling the prompt.
                return null!;
            }
            var entry = new EntryViewModel(request) { AmountText = amount };
            // A code is used only if the request asks for one; TryDequeue leaves the code box
            // empty when none is queued.
            if (request.AskCode && Codes.TryDequeue(out var code))
            {
                entry.Code = code;
            }
            var ok = entry.TryConfirm();
            // Recorded whether or not confirmation passed, so a test can read the refusal message.
            LastError = entry.ErrorMessage;
            return ok ? entry.Result! : null!;
        }

        /// <summary>
        /// Records what the discount applies to, lets the queued action fill the form, then presses
        /// Apply.
        /// </summary>
        public DiscountChoice Ask(string title, Money appliesTo, bool hasDiscount)
        {
            LastAppliesTo = appliesTo;
            var discount = new DiscountViewModel(title, appliesTo, hasDiscount);
            Discounts.Dequeue()(discount);
            discount.ApplyCommand.Execute(null);
            LastError = discount.ErrorMessage;
            // Result comes straight from the view model after Apply, including when the form was
            // refused.
            return discount.Result!;
        }

        public VariantOption? Ask(string productName, IReadOnlyList<VariantOption> variants)
        {
            var picker = new VariantPickerViewModel(productName, variants);
            foreach (var value in Choices.Dequeue())
            {
                // Single throws unless the value matches exactly one choice across all groups.
                picker.ChooseCommand.Execute(picker.Groups.SelectMany(g => g.Choices).Single(c => c.Value == value));
            }
            return picker.Result;
        }

        /// <summary>
        /// Checks the queued PIN with the real PinAuthenticator over a context that is disposed on
        /// return.
        /// </summary>
        public EmployeeId? RequestApproval(string reasonText)
        {
            using var db = owner.Db();
            var approval = new ManagerOverrideViewModel(new PinAuthenticator(db)) { Pin = Pins.Dequeue() };
            approval.SetContext(reasonText);
            // The interface is synchronous; Task.Run moves the async command off the caller's
            // context so blocking on it cannot wait on that same thread.
            Task.Run(() => approval.ApproveCommand.ExecuteAsync(null)).GetAwaiter().GetResult();
            return approval.ApprovedByEmployeeId;
        }

        /// <summary>
        /// Always selects Customer, whether or not the sale already has one.
        /// </summary>
        public CustomerChoice Ask(bool hasCustomer) => new CustomerChoice.Select(Customer!);
    }

    /// <summary>The server's gift-card endpoints behind the till API's named client.</summary>
    private sealed class FakeServer : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Gift-card balance in minor units; holds below 350 are refused.
        /// </summary>
        public long Available { get; set; }
        public string? HoldBody { get; private set; }
        public string? IdempotencyKey { get; private set; }
        public string? LastPath { get; private set; }

        /// <summary>
        /// disposeHandler: false keeps this handler, and what it recorded, alive after the till
        /// disposes its client; the handler answers every request itself.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false) { BaseAddress = new Uri("http://127.0.0.1/") };

        /// <summary>
        /// Routes by path: the holds endpoint, any store-credit lookup, other gift-card paths, and
        /// a bare 200 for everything else, such as a hold release.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LastPath = request.RequestUri!.AbsolutePath;
            if (LastPath == "/api/v1/gift-cards/holds")
            {
                HoldBody = await request.Content!.ReadAsStringAsync(cancellationToken);
                // GetValues throws when the header is missing, and Single throws unless it appears
                // once, so a hold without exactly one idempotency key fails.
                IdempotencyKey = request.Headers.GetValues("Idempotency-Key").Single();
                // The hold is always for 350; the reply's last two amounts are Available and
                // Available less 350.
                return Available < 350
                    ? new HttpResponseMessage(HttpStatusCode.Conflict) { Content = JsonContent.Create(new { error = "insufficient_balance", availableMinor = Available }) }
                    : Json(new TenderHold("hold_1", HeldTender.GiftCard, "gc_1", "4321", null, 350, Available, Available - 350, "USD", DateTimeOffset.UtcNow.AddMinutes(15)));
            }
            if (LastPath.EndsWith("/store-credit", StringComparison.Ordinal))
            {
                // 1200 minor units is the $12.00 the parked-sale test waits for.
                return Json(new StoreCreditBalance("cust", 1200, 1200, "USD"));
            }
            return LastPath.StartsWith("/api/v1/gift-cards/", StringComparison.Ordinal)
                ? Json(new GiftCardBalance("gc_1", "4321", "Active", 5000, 5000, "USD"))
                : new HttpResponseMessage(HttpStatusCode.OK);
        }

        /// <summary>
        /// Wraps a value as a 200 response with a JSON body.
        /// </summary>
        private static HttpResponseMessage Json<T>(T value) => new(HttpStatusCode.OK) { Content = JsonContent.Create(value) };
    }
}
