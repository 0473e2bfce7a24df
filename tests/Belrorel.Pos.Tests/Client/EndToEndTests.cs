/*
 * Runs the till's client services against an in-process POS server on loopback HTTPS, using a
 * self-signed certificate that only this class's HTTP handlers accept. InitializeAsync starts the
 * server on a free port, wires the till's services to that address through the Env lookup, and
 * prepares a temporary SQLite file. Each test activates through ActivateAsync, where BrowseAsync
 * plays the browser by following the sign-in redirect to the till's loopback callback. The first
 * test then pulls the catalog, queues a cash sale in the outbox, and lets SyncEngine push it until
 * server stock drops. DisposeAsync releases everything and deletes the database file.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Primitives.Ids;
using Belrorel.Pos.Stubs.PosServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Belrorel.Pos.Tests.Client;

// End to end: the till's own sign-in, activation, catalog pull and outbox push against the
// stand-in POS server (stubs/PosServer), hosted here on 127.0.0.1 over HTTPS with a throwaway certificate
// that only this test's HTTP handlers trust.
public sealed class EndToEndTests : IAsyncLifetime
{
    /// <summary>
    /// A fresh file name per test instance keeps parallel or repeated runs from sharing a till
    /// database.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"e2e-{Guid.NewGuid():N}.db");
    private X509Certificate2 _certificate = null!;
    private WebApplication _server = null!;
    private PosStore _store = null!;
    private ServiceProvider _till = null!;
    private string _url = null!;

    public async Task InitializeAsync()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // A validity window from one day back to one day ahead tolerates small clock differences.
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Exporting to PFX and loading again gives a certificate with its private key that
        // outlives the disposed `made`.
        _certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        (_server, _store) = PosServerApp.Create(["--urls", "https://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"], _certificate);
        // Port 0 lets Kestrel pick a free port, so the real address can only be read from Urls
        // after StartAsync.
        await _server.StartAsync();
        _url = _server.Urls.Single();

        // Registered as App.ConfigureServices does, with the server address taken through the till's own https override.
        var services = new ServiceCollection().AddLogging();
        // Each test instance gets its own SQLite file from _dbPath.
        services.AddDbContext<ClientDbContext>(o => o.UseSqlite($"Data Source={_dbPath}"));
        services.AddSingleton<ISecretStore, InMemorySecretStore>();
        services.AddSingleton<TerminalSession>();
        services.AddSingleton<SessionState>();
        services.AddSingleton<LocalTaxRates>();
        services.AddSingleton<OutboxSignal>();
        services.AddSingleton<SyncStatus>();
        services.AddTransient<TerminalCredentialHandler>();
        // Both HTTP clients use Trusting, so the till accepts only this run's certificate.
        services.AddHttpClient(BelrorelSignIn.HttpClientName).ConfigurePrimaryHttpMessageHandler(Trusting);
        // Env supplies _url for the base address, and httpsOnly passes because the server listens
        // on https.
        services.AddHttpClient("Belrorel.Pos.Sync", c => c.BaseAddress = PosServerAddress.Resolve(Env, PosServerAddress.Production, httpsOnly: true))
            .ConfigurePrimaryHttpMessageHandler(Trusting)
            .AddHttpMessageHandler<TerminalCredentialHandler>();
        services.AddSingleton<TerminalActivationService>();
        services.AddSingleton<ICatalogApiClient, CatalogApiClient>();
        services.AddSingleton<CatalogSyncService>();
        services.AddSingleton<SyncEngine>();
        _till = services.BuildServiceProvider();
        await using var scope = _till.CreateAsyncScope();
        // The schema must exist before any test reads or writes the till database.
        await ClientDatabaseInitializer.InitializeAsync(scope.ServiceProvider.GetRequiredService<ClientDbContext>(), NullLogger.Instance);
    }

    public async Task DisposeAsync()
    {
        await _till.DisposeAsync();
        await _server.DisposeAsync();
        _certificate.Dispose();
        // Pooled SQLite connections can keep the file open, so pools are cleared before the
        // delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_dbPath);
    }

    [Fact]
    public async Task Paid_merchant_activates_pulls_the_catalog_and_pushes_a_cash_sale_that_moves_server_stock()
    {
        // Without this call the merchant has no active subscription, which is the case the second
        // test relies on.
        _store.SetSubscriptionActive(WellKnownIds.DemoMerchant, true);

        var activated = Assert.IsType<ActivationResult.Success>(await ActivateAsync());
        var terminal = _till.GetRequiredService<TerminalSession>();
        Assert.Equal(WellKnownIds.DemoMerchant, terminal.MerchantId);
        Assert.False(terminal.SalesBlocked);

        await _till.GetRequiredService<CatalogSyncService>().RunOnceAsync(CancellationToken.None);
        await using var scope = _till.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ClientDbContext>();
        var croissant = await db.Products.SingleAsync(p => p.Name == "Croissant");
        var variant = await db.ProductVariants.SingleAsync(v => v.ProductId == croissant.Id);
        // The pulled stock for the croissant variant should read 40 before any sale.
        Assert.Equal(40, (await db.StockLevels.SingleAsync(s => s.VariantId == variant.Id)).OnHand);
        Assert.Equal(2, await db.Employees.CountAsync(e => e.IsActive));

        // A cash sale of two croissants, queued the way the cash screen queues it.
        var sale = new TransactionSyncRequest
        {
            Id = TransactionId.New().ToString(), MerchantId = activated.Context.Merchant.Id.ToString(),
            LocationId = activated.Context.Location.Id.ToString(), TerminalId = activated.Context.Terminal.Id.ToString(),
            EmployeeId = WellKnownIds.DemoCashier.ToString(), ReceiptNumber = 1, Currency = "USD", Status = "Completed",
            Subtotal = 700, DiscountTotal = 0, TaxTotal = 7, TipTotal = 0, Total = 707, ClientRecordedAt = DateTimeOffset.UtcNow,
            IdempotencyKey = IdempotencyKey.New().ToString(),
            LineItems = [new TransactionLineItemDto
            {
                // Totals trace as 2 × 350 = 700 subtotal, plus 7 tax, for 707. The cash payment of
                // 1000 gives 1000 − 707 = 293 change.
                Id = TransactionLineItemId.New().ToString(), ProductId = croissant.Id.ToString(), VariantId = variant.Id.ToString(),
                Position = 1, ProductNameSnapshot = croissant.Name, VariantSkuSnapshot = variant.Sku, Quantity = 2, UnitPrice = 350,
                LineSubtotal = 700, LineDiscountTotal = 0, LineTaxTotal = 7, LineTotal = 707, Discounts = [], Taxes = [],
            }],
            Payments = [new TransactionPaymentDto
            {
                Id = TransactionPaymentId.New().ToString(), TenderType = "Cash", Amount = 1000, ChangeGiven = 293, Status = "Captured",
                IdempotencyKey = IdempotencyKey.New().ToString(), RecordedAt = DateTimeOffset.UtcNow,
            }],
        };
        // EntityId holds the raw bytes of the sale's transaction id, and the payload is the
        // serialized sale posted to the transactions endpoint.
        var entry = new OutboxEntry
        {
            Id = SyncOutboxId.New(), EntityType = "Transaction", EntityId = TransactionId.Parse(sale.Id).Value.ToByteArray(),
            Operation = "Create", Endpoint = "/api/v1/transactions", Method = "POST", Payload = OutboxJson.Serialize(sale),
            IdempotencyKey = IdempotencyKey.Parse(sale.IdempotencyKey), Status = OutboxStatus.Pending,
            CreatedAt = DateTimeOffset.UtcNow, NextAttemptAt = DateTimeOffset.UtcNow, SequenceNumber = 1,
        };
        // The entry is Pending with NextAttemptAt set to now, so the engine can pick it up on its
        // first pass.
        db.OutboxEntries.Add(entry);
        await db.SaveChangesAsync();

        var engine = _till.GetRequiredService<SyncEngine>();
        await engine.StartAsync(CancellationToken.None);
        // Polls up to 100 times, 100 ms apart, for about ten seconds in total. AsNoTracking makes
        // each check read the database rather than the tracked `entry` added above.
        for (var i = 0; i < 100 && await db.OutboxEntries.AsNoTracking().AnyAsync(e => e.Status != OutboxStatus.Synced); i++)
            await Task.Delay(100);
        await engine.StopAsync(CancellationToken.None);

        Assert.Equal(OutboxStatus.Synced, (await db.OutboxEntries.AsNoTracking().SingleAsync()).Status);
        Assert.Equal(707L, _store.FindTransaction(sale.Id)?.Total);
        // Server stock should fall by the two croissants sold, from 40 to 38.
        Assert.Equal(38, _store.OnHand(variant.Id.ToString()));
    }

    [Fact]
    public async Task Unpaid_merchant_stops_at_activation_with_plan_required()
    {
        // No subscription was enabled in this test, so activation is refused.
        var refused = Assert.IsType<ActivationResult.SubscriptionRequired>(await ActivateAsync());

        Assert.Equal("daltevex-standard", refused.PlanId);
        Assert.False(_till.GetRequiredService<TerminalSession>().IsActivated);
    }

    /// <summary>The till's browser sign-in, with this test as the browser, then activation with its token.</summary>
    private async Task<ActivationResult> ActivateAsync()
    {
        // Binding port 0 and stopping at once finds a free loopback port for the sign-in callback
        // listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var options = BelrorelAuthOptions.FromEnvironment(Env, httpsOnly: true) with { LoopbackPorts = [port] };
        var signIn = new BelrorelSignIn(_till.GetRequiredService<IHttpClientFactory>(), options, NullLogger<BelrorelSignIn>.Instance,
            authorize => { _ = BrowseAsync(authorize); return true; });
        // Sign-in is abandoned after 30 seconds if the callback never arrives.
        using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var signedIn = Assert.IsType<SignInResult.Success>(await signIn.SignInAsync(patience.Token));
        return await _till.GetRequiredService<TerminalActivationService>()
            .ActivateAsync(signedIn.Token.AccessToken, null, CancellationToken.None);
    }

    /// <summary>Follows the stand-in's redirect from https to the till's http loopback callback.</summary>
    private async Task BrowseAsync(Uri authorize)
    {
        // With auto-redirect off, the Location header can be read and sent to a separate client.
        // That plain http request then reaches the till's loopback listener.
        using var https = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, SslOptions = { RemoteCertificateValidationCallback = Trusts } });
        using var redirect = await https.GetAsync(authorize);
        using var loopback = new HttpClient();
        await loopback.GetAsync(redirect.Headers.Location);
    }

    /// <summary>
    /// Only the two base-URL variable names resolve, both to the local server. Every other name
    /// yields null.
    /// </summary>
    private string? Env(string name) => name is "DALTEVEX_API_BASE_URL" or "BELROREL_AUTH_URL" ? _url : null;

    private HttpMessageHandler Trusting() => new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = Trusts } };

    /// <summary>
    /// Any policy errors are ignored. The certificate is accepted only when its hash equals
    /// _certificate's hash, and a null certificate is rejected.
    /// </summary>
    private bool Trusts(object sender, X509Certificate? certificate, X509Chain? chain, System.Net.Security.SslPolicyErrors errors) =>
        certificate?.GetCertHashString() == _certificate.GetCertHashString();
}
