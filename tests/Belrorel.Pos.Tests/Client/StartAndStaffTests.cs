/*
 * The till's start and staff jobs (1-8) through its own classes on a temporary client.db made by
 * ClientDatabaseInitializer: the migrated schema and the legacy reset, activation, status refresh
 * and deactivation against a fake server (a fake HttpMessageHandler behind IHttpClientFactory),
 * PIN sign-in, the inactivity lock, manager approval and the time clock. No System.Windows path
 * runs.
 */
using System.Net;
using System.Net.Http.Json;
using Belrorel.Pos.Application.Identity;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Navigation;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Shifts;
using Belrorel.Pos.Client.Windows.Staff;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Belrorel.Pos.Tests.Client;

/// <summary>
/// Each test gets a fresh instance (xUnit's default), so the database file, sessions and fake
/// server below are never shared between tests; xUnit runs InitializeAsync before each test and
/// DisposeAsync after it.
/// </summary>
public sealed class StartAndStaffTests : IAsyncLifetime
{
    /// <summary>
    /// SeedAsync hashes this PIN into the one extra employee it adds, a manager, and the approval
    /// test signs in with it to reach that row.
    /// </summary>
    private const string ManagerPin = "2468";

    /// <summary>
    /// The "N" Guid keeps the file name unique per instance; DisposeAsync deletes every file
    /// starting with this name, so SQLite's sidecar files beside it go too.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"start-{Guid.NewGuid():N}.db");
    private readonly SessionState _session = new();
    /// <summary>
    /// The credential goes into an in-memory secret store; the activation test reads it back
    /// through Credential and IsActivated.
    /// </summary>
    private readonly TerminalSession _terminal = new(new InMemorySecretStore());
    private readonly Server _server = new();
    /// <summary>
    /// Set in InitializeAsync; Activation() takes its IServiceScopeFactory, so the activation
    /// service writes to the same file as Db().
    /// </summary>
    private ServiceProvider _provider = null!;

    /// <summary>
    /// Each call opens a new context on the shared file, and the caller disposes it; the inactivity
    /// and time clock tests pass this method itself as a context factory.
    /// </summary>
    private ClientDbContext Db() =>
        new(new DbContextOptionsBuilder<ClientDbContext>().UseSqlite($"Data Source={_path}").Options);

    public async Task InitializeAsync()
    {
        await using (var db = Db())
        {
            // The schema is built with a short-lived context before the provider exists, so every
            // later context, scoped or direct, sees the migrated tables.
            await ClientDatabaseInitializer.InitializeAsync(db, NullLogger.Instance);
        }
        _provider = new ServiceCollection()
            .AddDbContext<ClientDbContext>(o => o.UseSqlite($"Data Source={_path}"))
            .BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // Disposing the provider first releases the scoped contexts the activation service
        // created.
        await _provider.DisposeAsync();
        // Pooled SQLite connections keep the file open, and deleting an open file fails on
        // Windows, so the pools are emptied before the files go.
        SqliteConnection.ClearAllPools();
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(_path)!, Path.GetFileName(_path) + "*"))
            File.Delete(file);
    }

    /// <summary>The demo merchant with its owner and cashier, a manager, and the terminal in session.</summary>
    private async Task SeedAsync()
    {
        await using var db = Db();
        // Adds the demo merchant, its location, terminal and staff; the rest of the method and the
        // tests lean on WellKnownIds and ClientSeedData.CashierPin from this seed.
        await ClientSeedData.EnsureSeededAsync(db);
        // The hash comes back with its own salt; both are stored so PinAuthenticator can check the
        // PIN later.
        var (hash, salt) = PinHasher.Hash(ManagerPin);
        db.Employees.Add(new Employee
        {
            Id = EmployeeId.New(), MerchantId = WellKnownIds.DemoMerchant, DisplayName = "Demo Manager",
            Role = EmployeeRole.Manager, PinHash = hash, PinSalt = salt, CreatedAt = DateTimeOffset.UtcNow,
        });
        await db.SaveChangesAsync();
        // SingleAsync throws unless the seed holds exactly one merchant, location and terminal, so
        // this also pins that shape of the seed.
        _session.SetTerminalContext(
            await db.Merchants.SingleAsync(), await db.Locations.SingleAsync(), await db.Terminals.SingleAsync());
    }

    /// <summary>
    /// A new service per call, but it shares _server as its IHttpClientFactory and the same
    /// _terminal and _session, so its effects show in those fields.
    /// </summary>
    private TerminalActivationService Activation() => new(
        _server, _terminal, _session, _provider.GetRequiredService<IServiceScopeFactory>(),
        NullLogger<TerminalActivationService>.Instance);

    [Fact]
    public async Task Fresh_database_holds_every_table_and_a_legacy_file_is_reset()
    {
        await using (var db = Db())
        {
            var tables = await TablesAsync(db);
            // Table names come from the EF model itself; OfType drops entity types without a
            // table, and Distinct folds types that share one.
            var expected = db.Model.GetEntityTypes().Select(e => e.GetTableName()).OfType<string>().Distinct().ToList();
            Assert.Contains("__EFMigrationsHistory", tables);
            Assert.All(expected, t => Assert.Contains(t, tables));
            // These two checks guard the Assert.All above: if the model lost these tables, the
            // list could shrink without any failure there.
            Assert.Contains("TillSettings", expected);
            Assert.Contains("StoredValuePayments", expected);
            // False means the migrations' model snapshot still matches the current model.
            Assert.False(db.Database.HasPendingModelChanges());
        }

        // A file created without migrations, still holding an unsent outbox row: it is backed up,
        // deleted and rebuilt through the migration.
        var legacy = Path.Combine(Path.GetTempPath(), $"legacy-{Guid.NewGuid():N}.db");
        var options = new DbContextOptionsBuilder<ClientDbContext>().UseSqlite($"Data Source={legacy}").Options;
        try
        {
            await using (var db = new ClientDbContext(options))
            {
                // EnsureCreatedAsync builds the tables straight from the model and writes no
                // migrations history, which is how the initializer can tell a legacy file.
                await db.Database.EnsureCreatedAsync();
                db.OutboxEntries.Add(new OutboxEntry
                {
                    Id = SyncOutboxId.New(), EntityType = "Transaction", EntityId = new byte[16], Operation = "Create",
                    Endpoint = "/api/v1/transactions", Method = "POST", Payload = "{}",
                    IdempotencyKey = IdempotencyKey.New(), Status = OutboxStatus.Pending, SequenceNumber = 1,
                    CreatedAt = DateTimeOffset.UtcNow,
                });
                await db.SaveChangesAsync();
            }
            await using (var db = new ClientDbContext(options))
            {
                await ClientDatabaseInitializer.InitializeAsync(db, NullLogger.Instance);
                Assert.Contains("__EFMigrationsHistory", await TablesAsync(db));
                // The pending outbox row is gone, showing the file was rebuilt rather than
                // migrated in place.
                Assert.Empty(await db.OutboxEntries.ToListAsync());
                Assert.Single(await db.Database.GetAppliedMigrationsAsync());
            }
            // Exactly one backup sits beside the legacy file, named with a ".bak-" suffix.
            Assert.Single(Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(legacy) + ".bak-*"));
        }
        finally
        {
            // Pools are cleared inside finally so the files are deleted even when an assertion
            // above failed.
            SqliteConnection.ClearAllPools();
            foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(legacy) + "*"))
                File.Delete(file);
        }
    }

    [Fact]
    public async Task Activation_writes_terminal_staff_and_credential_then_refresh_and_deactivate_follow_the_server()
    {
        var merchantId = MerchantId.New();
        var terminalId = TerminalId.New();
        var ownerId = EmployeeId.New();
        var baristaId = EmployeeId.New();
        var (hash, salt) = PinHasher.Hash("1357");
        var (ownerHash, ownerSalt) = PinHasher.Hash("2222");
        // The fake answers by path: activate returns two employees, me reports the subscription
        // "inactive", and every other path, here the deactivate call, gets 204.
        _server.Answer = request => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/terminals/activate" => Json(HttpStatusCode.OK, new
            {
                terminalCredential = "term-cred-1",
                merchant = new { id = merchantId.ToString(), name = "Corner Cafe" },
                location = new { id = LocationId.New().ToString(), name = "High Street" },
                terminal = new { id = terminalId.ToString(), name = "Till 1", number = 1 },
                activatedBy = new { belrorelAccountId = "acct-1", employeeId = ownerId.ToString(), displayName = "Olive" },
                subscription = new { status = "active", planId = "business" },
                employees = new object[]
                {
                    new { id = ownerId.ToString(), displayName = "Olive", role = "Owner", isActive = true, pinHash = ownerHash, pinSalt = ownerSalt },
                    new { id = baristaId.ToString(), displayName = "Ben", role = "Barista", isActive = true, pinHash = hash, pinSalt = salt },
                },
            }),
            "/api/v1/terminals/me" => Json(HttpStatusCode.OK, new
            {
                merchant = new { id = merchantId.ToString(), name = "Corner Cafe Ltd" },
                location = new { id = "ignored", name = "High Street" },
                terminal = new { id = terminalId.ToString(), name = "Till 1", number = 1 },
                subscription = new { status = "inactive", planId = "business" },
            }),
            _ => new HttpResponseMessage(HttpStatusCode.NoContent),
        };
        var activation = Activation();

        var result = await activation.ActivateAsync("user-token", ownerPin: null, CancellationToken.None);

        Assert.IsType<ActivationResult.Success>(result);
        var sent = _server.Requests[0];
        Assert.Equal("Bearer user-token", sent.Authorization);
        Assert.DoesNotContain("ownerPin", sent.Body);
        Assert.Equal("term-cred-1", _terminal.Credential);
        Assert.Equal(terminalId, _terminal.TerminalId);
        Assert.Equal("Till 1", _session.CurrentTerminal!.Name);
        await using (var db = Db())
        {
            Assert.Equal(terminalId, (await db.Terminals.SingleAsync()).Id);
            // Ordered by display name the barista comes first; the server role "Barista" arrives
            // locally as Cashier.
            var staff = await db.Employees.OrderBy(e => e.DisplayName).ToListAsync();
            // An unknown server role becomes a cashier.
            Assert.Equal([EmployeeRole.Cashier, EmployeeRole.Owner], staff.Select(e => e.Role));
        }
        // The PIN hash and salt sent by the server are stored as they came, so a local sign-in
        // with "1357" finds the barista.
        Assert.Equal(baristaId, (await new PinAuthenticator(Db()).AuthenticateAsync("1357"))!.Id);

        // The me answer carries a location id that isn't an id at all, yet the refresh still
        // succeeds, sets SalesBlocked from the "inactive" status and takes the new merchant name.
        Assert.True(await activation.RefreshAsync(CancellationToken.None));
        Assert.True(_terminal.SalesBlocked);
        Assert.Equal("Corner Cafe Ltd", _session.CurrentMerchant!.Name);

        var deactivated = false;
        // The handler is attached before deactivating so the test can see the event fire.
        _terminal.Deactivated += (_, _) => deactivated = true;
        Assert.IsType<DeactivationResult.Success>(await activation.DeactivateAsync(CancellationToken.None));
        Assert.True(deactivated);
        Assert.False(_terminal.IsActivated);
        Assert.Equal("/api/v1/terminals/me/deactivate", _server.Requests[^1].Path);
    }

    [Fact]
    public async Task Refused_or_failed_activation_maps_to_its_result_and_writes_nothing()
    {
        var activation = Activation();
        // Each case swaps the fake's answer and activates again with the owner PIN "1234" on the
        // same service.
        async Task<ActivationResult> With(Func<HttpRequestMessage, HttpResponseMessage> answer)
        {
            _server.Answer = answer;
            return await activation.ActivateAsync("user-token", "1234", CancellationToken.None);
        }

        // A 403 with subscription_required maps to SubscriptionRequired, carrying the body's
        // detail and planId.
        var plan = Assert.IsType<ActivationResult.SubscriptionRequired>(await With(_ => Json(HttpStatusCode.Forbidden,
            new { error = "subscription_required", detail = "No plan covers this till.", planId = "business" })));
        Assert.Equal(("No plan covers this till.", "business"), (plan.Detail, plan.PlanId));
        // When an owner PIN is given, it travels in the JSON body as ownerPin.
        Assert.Contains("\"ownerPin\":\"1234\"", _server.Requests[^1].Body);
        Assert.IsType<ActivationResult.OwnerPinRequired>(await With(_ => Json(HttpStatusCode.UnprocessableEntity,
            new { error = "owner_pin_required" })));
        // The handler throwing, as a refused connection does, maps to Unavailable rather than
        // escaping as an exception.
        Assert.IsType<ActivationResult.Unavailable>(await With(_ => throw new HttpRequestException("connection refused")));

        // None of the three outcomes stores a credential or writes a terminal row.
        Assert.False(_terminal.IsActivated);
        await using var db = Db();
        Assert.False(await db.Terminals.AnyAsync());
    }

    [Fact]
    public async Task Pin_sign_in_finds_the_employee_and_refuses_a_wrong_pin_or_a_till_without_a_terminal()
    {
        await SeedAsync();
        // The shell gets its own TerminalSession, kept apart from the one in _terminal.
        var shellTerminal = new TerminalSession(new InMemorySecretStore());
        var shell = new MainViewModel(new Belrorel.Pos.Client.Windows.Sync.SyncStatus(),
            new CatalogSyncService(null!, null!, shellTerminal, new LocalTaxRates(), NullLogger<CatalogSyncService>.Instance),
            shellTerminal);
        // NavigationService resolves the next view model from this provider, so ShiftService and
        // OpenShiftViewModel must be registered for sign-in to navigate.
        var services = new ServiceCollection()
            .AddDbContext<ClientDbContext>(o => o.UseSqlite($"Data Source={_path}"))
            .AddSingleton(_session)
            .AddScoped<ShiftService>()
            .AddTransient<OpenShiftViewModel>();
        services.AddSingleton(sp => new NavigationService(sp, shell));
        await using var provider = services.BuildServiceProvider();
        await using var db = Db();
        // The override service's factory throws if it is ever invoked, so this test fails if
        // sign-in tries to open a manager prompt.
        var login = new LoginViewModel(new PinAuthenticator(db), _session, provider.GetRequiredService<NavigationService>(),
            new ShiftService(db, _session), Activation(), new ManagerOverrideService(() => throw new InvalidOperationException()));

        login.Pin = "9999";
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Invalid PIN.", login.ErrorMessage);
        Assert.False(_session.IsAuthenticated);

        // The terminal context is saved, cleared for the next attempt, then restored, so a right
        // PIN fails only because no terminal is in session.
        var (merchant, location, terminal) = (_session.CurrentMerchant!, _session.CurrentLocation!, _session.CurrentTerminal!);
        _session.ClearTerminalContext();
        login.Pin = ClientSeedData.CashierPin;
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Sign-in failed: No terminal in session.", login.ErrorMessage);
        Assert.False(_session.IsAuthenticated);
        _session.SetTerminalContext(merchant, location, terminal);

        login.Pin = ClientSeedData.CashierPin;
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Equal(WellKnownIds.DemoCashier, _session.CurrentEmployee!.Id);
        // Navigation sets the shell's current view, so a successful sign-in is seen here as the
        // open-shift screen.
        Assert.IsType<OpenShiftViewModel>(shell.CurrentViewModel);
    }

    [Fact]
    public async Task Inactivity_lock_fires_only_after_the_set_minutes_and_the_minutes_persist()
    {
        await SeedAsync();
        // One settings instance saves 3 and another loads it, showing the minutes come from the
        // database rather than from memory.
        await new InactivityLockSettings(Db).SaveAsync(3);
        var settings = new InactivityLockSettings(Db);
        await settings.LoadAsync();
        Assert.Equal(3, settings.Minutes);

        await using (var db = Db())
            _session.SignIn(await db.Employees.FirstAsync(e => e.Id == WellKnownIds.DemoCashier));
        var clock = new Clock();
        var locks = 0;
        var canLock = true;
        // The lock reads time only through the fake clock, asks canLock before locking and counts
        // locks through the callback.
        var inactivity = new InactivityLock(_session, settings, () => canLock, () => locks++, clock);

        // Traced: 2.9 minutes idle is under 3, so no lock; NoteActivity restarts the count, so
        // after another 2.9 (5.8 in all) it is still only 2.9 idle.
        clock.Advance(TimeSpan.FromMinutes(2.9));
        Assert.False(inactivity.CheckNow());
        inactivity.NoteActivity();
        clock.Advance(TimeSpan.FromMinutes(2.9));
        Assert.False(inactivity.CheckNow());
        // Now 3.1 minutes idle, but with canLock false it does not lock; once canLock is true the
        // same idle time locks, exactly once.
        clock.Advance(TimeSpan.FromMinutes(0.2));
        canLock = false;
        Assert.False(inactivity.CheckNow());
        canLock = true;
        Assert.True(inactivity.CheckNow());
        Assert.Equal(1, locks);
    }

    [Fact]
    public async Task Manager_pin_approves_and_cashier_pin_does_not()
    {
        await SeedAsync();
        await using var db = Db();
        var prompt = new ManagerOverrideViewModel(new PinAuthenticator(db));
        bool? closed = null;
        prompt.CloseRequested += ok => closed = ok;

        // The cashier's PIN is refused with an error, the prompt stays open (closed stays null)
        // and no approver is recorded.
        prompt.Pin = ClientSeedData.CashierPin;
        await prompt.ApproveCommand.ExecuteAsync(null);
        Assert.Null(closed);
        Assert.Null(prompt.ApprovedByEmployeeId);
        Assert.Equal("That employee can't authorize refund overrides.", prompt.ErrorMessage);

        prompt.Pin = ManagerPin;
        await prompt.ApproveCommand.ExecuteAsync(null);
        Assert.True(closed);
        // SingleAsync also confirms SeedAsync added the only manager.
        var manager = await db.Employees.SingleAsync(e => e.Role == EmployeeRole.Manager);
        Assert.Equal(manager.Id, prompt.ApprovedByEmployeeId);
    }

    [Fact]
    public async Task Clock_in_writes_the_punch_and_its_outbox_row_and_offers_clock_out_next()
    {
        await SeedAsync();
        await using var db = Db();
        var login = new LoginViewModel(new PinAuthenticator(db), _session, null!, new ShiftService(db, _session), Activation(),
            new ManagerOverrideService(() => throw new InvalidOperationException()), timeClock: new TimeClock(Db, _session, new TillApiClient(_server)));
        // The server has not seen the punch yet.
        _server.Answer = _ => Json(HttpStatusCode.OK, new TimePunchStatus(WellKnownIds.DemoCashier.ToString(), "clocked_out", null, null));

        login.Pin = ClientSeedData.CashierPin;
        await login.TimeClockCommand.ExecuteAsync(null);
        var clockIn = Assert.Single(login.PunchOptions);
        Assert.Equal(PunchType.ClockIn, clockIn.Type);
        // After the punch the command has finished, and the employee is not left signed in.
        await login.PunchCommand.ExecuteAsync(clockIn);
        Assert.False(login.IsPunching);
        Assert.False(_session.IsAuthenticated);

        var punch = await db.TimePunchRecords.SingleAsync();
        Assert.Equal((WellKnownIds.DemoCashier, PunchType.ClockIn), (punch.EmployeeId, punch.Type));
        // The punch is queued as a pending POST outbox row, the first in sequence, with the punch
        // id and this till's terminal id in its payload.
        var row = await db.OutboxEntries.SingleAsync();
        Assert.Equal((TimeClock.EntityType, TimeClock.Endpoint, "POST", OutboxStatus.Pending, 1L),
            (row.EntityType, row.Endpoint, row.Method, row.Status, row.SequenceNumber));
        Assert.Contains(punch.Id, row.Payload);
        Assert.Contains(WellKnownIds.DemoWindowsTerminal.ToString(), row.Payload);

        // The second look goes by the queued punch and offers break start or clock out.
        login.Pin = ClientSeedData.CashierPin;
        await login.TimeClockCommand.ExecuteAsync(null);
        Assert.Equal([PunchType.BreakStart, PunchType.ClockOut], login.PunchOptions.Select(o => o.Type));
        Assert.StartsWith("Demo Cashier is clocked in since", login.ClockStatusText);

        // A send that failed and waits for its retry still counts as queued: local history answers.
        row.Status = OutboxStatus.Failed;
        // row is still tracked by db, so saving persists the Failed status the next look-up reads.
        await db.SaveChangesAsync();
        login.Pin = ClientSeedData.CashierPin;
        await login.TimeClockCommand.ExecuteAsync(null);
        Assert.Equal([PunchType.BreakStart, PunchType.ClockOut], login.PunchOptions.Select(o => o.Type));
        Assert.Single(_server.Requests); // only the first look-up, before any punch
    }

    /// <summary>
    /// SqlQueryRaw maps a scalar query through a column named Value, hence the alias.
    /// </summary>
    private static async Task<List<string>> TablesAsync(ClientDbContext db) =>
        await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();

    private static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = JsonContent.Create(body) };

    /// <summary>The POS server: answers through <see cref="Answer"/> and keeps what was sent.</summary>
    private sealed class Server : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Until a test sets Answer, every request gets 404.
        /// </summary>
        public Func<HttpRequestMessage, HttpResponseMessage> Answer { get; set; } = _ => new(HttpStatusCode.NotFound);
        /// <summary>
        /// Path, Authorization header and body are kept in order, so tests read the first or last
        /// call.
        /// </summary>
        public List<(string Path, string? Authorization, string Body)> Requests { get; } = [];

        /// <summary>
        /// disposeHandler false keeps this shared handler usable after a client is disposed; the
        /// base address is never reached, because SendAsync answers in-process.
        /// </summary>
        public HttpClient CreateClient(string name) =>
            new(this, disposeHandler: false) { BaseAddress = new Uri("http://127.0.0.1:5080") };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before Answer runs, so the record holds what was sent even when
            // Answer throws.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add((request.RequestUri!.AbsolutePath, request.Headers.Authorization?.ToString(), body));
            return Answer(request);
        }
    }

    /// <summary>
    /// Time starts at the real current time and moves only through Advance, so idle spans are
    /// exact.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        private DateTimeOffset _now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => _now;
        public void Advance(TimeSpan by) => _now += by;
    }
}
