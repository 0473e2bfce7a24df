/*
 * Stand-in for the POS server the till talks to, and for the Belrorel sign-in service: a small
 * ASP.NET Core minimal API over the in-memory PosStore, answering every endpoint the till calls
 * with the till's own wire shapes. /connect/authorize signs the browser in as the demo owner's
 * Belrorel account at once and redirects to the till's loopback callback with a code and the
 * state; /connect/token redeems the code (PKCE checked) for an access token. Terminal calls carry
 * the terminal credential from activation; an unknown or revoked one gets 401
 * terminal_unauthorized, and a merchant without an active subscription 403 subscription_inactive.
 * A POST with an Idempotency-Key replays the stored answer; the same key with another body is 409
 * idempotency_key_reused. `dotnet run` serves https://localhost:5443 with the ASP.NET Core
 * development certificate; a test hosts it in its own process through Create with its own one.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.WebUtilities;
using Belrorel.Pos.Contracts.Customers;
using Belrorel.Pos.Contracts.Payments;
using Belrorel.Pos.Contracts.Receipts;
using Belrorel.Pos.Contracts.Sync;

namespace Belrorel.Pos.Stubs.PosServer;

public static class PosServerApp
{
    public const string DefaultUrl = "https://localhost:5443";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Who may call: a terminal of a paying merchant, any activated terminal, or a Belrorel user.</summary>
    private enum Access { Paid, AnyPlan, User }

    private delegate object? Work(PosStore.TerminalRecord? terminal, string? bearer, string body);

    public static void Main(string[] args)
    {
        var (app, _) = Create(args);
        app.Logger.LogWarning("Stand-in POS server. Its subscription authority answers unpaid, so activation stops at 'plan required'.");
        app.Run();
    }

    /// <summary>
    /// Builds the stand-in on the URLs given with --urls (default DefaultUrl). A test passes its own
    /// server certificate; otherwise Kestrel uses the development certificate. --seed names another
    /// seed file.
    /// </summary>
    public static (WebApplication App, PosStore Store) Create(string[] args, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        if (certificate is not null) builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        var seed = builder.Configuration["seed"];
        var store = PosStore.Load(seed is null ? null : File.ReadAllText(seed));
        var app = builder.Build();
        Map(app, store);
        return (app, store);
    }

    private static void Map(WebApplication app, PosStore store)
    {
        void Post<T>(string path, Func<PosStore.TerminalRecord, T, object?> work) =>
            app.MapPost(path, (HttpContext h) => Handle(h, store, Access.Paid, (t, _, body) => work(t!, Read<T>(body))));
        void Call(string method, string path, Func<PosStore.TerminalRecord, HttpContext, object?> work, Access access = Access.Paid) =>
            app.MapMethods(path, [method], (HttpContext h) => Handle(h, store, access, (t, _, _) => work(t!, h)));

        app.MapGet("/healthz", () => Results.Ok(new { status = "ok" }));
        app.MapGet("/connect/authorize", (HttpContext h) => Authorize(h.Request.Query, store));
        app.MapPost("/connect/token", async (HttpContext h) =>
        {
            var form = h.Request.HasFormContentType ? await h.Request.ReadFormAsync() : null;
            await Write(h, Answer(store, () => form?["grant_type"].ToString() == "authorization_code"
                ? store.RedeemCode(form!["code"], form["redirect_uri"], form["code_verifier"])
                : throw PosStore.Fail(400, "unsupported_grant_type")));
        });

        app.MapPost("/api/v1/terminals/activate", (HttpContext h) =>
            Handle(h, store, Access.User, (_, bearer, body) => store.Activate(bearer, Read<TerminalActivationRequest>(body))));
        Call("GET", "/api/v1/terminals/me", (t, _) => store.Me(t), Access.AnyPlan);
        Call("POST", "/api/v1/terminals/me/deactivate", (t, _) => store.Deactivate(t), Access.AnyPlan);

        Call("GET", "/api/v1/sync/snapshot", (t, h) => store.Snapshot(t, Query(h, "merchantId")));
        Call("GET", "/api/v1/sync/delta", (t, h) => store.Delta(t, Query(h, "merchantId"), Query(h, "since"), Query(h, "pageSize")));
        Call("GET", "/api/v1/inventory/levels", (t, _) => store.StockLevels(t));

        Post<TransactionSyncRequest>("/api/v1/transactions", store.PostTransaction);
        Post<RefundSyncRequest>("/api/v1/refunds", store.PostRefund);
        Post<ShiftSyncRequest>("/api/v1/shifts", store.PostShift);
        Post<CustomerUpsertRequest>("/api/v1/customers", store.PostCustomer);
        Call("GET", "/api/v1/customers/{id}/store-credit", (t, h) => store.StoreCredit(t, Route(h, "id")));
        Post<TimePunchRequest>("/api/v1/time-punches", store.PostPunch);
        Call("GET", "/api/v1/time-punches/status", (t, h) => store.PunchStatus(t, Query(h, "employeeId")));
        Post<AuditEventBatchRequest>("/api/v1/audit-events", store.PostAuditEvents);
        Post<ReceiptEmailRequest>("/api/v1/receipts/email", store.SendReceiptEmail);

        Post<PaymentStartRequest>("/api/v1/payments/start", store.StartPayment);
        Call("GET", "/api/v1/payments/{id}", (t, h) => store.PaymentStatus(t, Route(h, "id")));
        Call("POST", "/api/v1/payments/{id}/cancel", (t, h) => store.CancelPayment(t, Route(h, "id")));

        Call("GET", "/api/v1/gift-cards/{code}", (t, h) => store.LookupGiftCard(t, Route(h, "code")));
        Post<GiftCardHoldRequest>("/api/v1/gift-cards/holds", store.HoldGiftCard);
        Post<StoreCreditHoldRequest>("/api/v1/store-credit/holds", store.HoldStoreCredit);
        Call("POST", "/api/v1/holds/{id}/release", (t, h) => store.ReleaseHold(t, Route(h, "id")));
    }

    /// <summary>Signs in at once (no login page) and sends the browser back to the till's loopback callback.</summary>
    private static IResult Authorize(IQueryCollection query, PosStore store)
    {
        string? Get(string key) => query[key].FirstOrDefault();
        var redirect = Get("redirect_uri");
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out _))
            return Results.BadRequest(new ApiError("invalid_request", "redirect_uri is required."));
        var valid = Get("response_type") == "code" && Get("code_challenge_method") == "S256" && !string.IsNullOrEmpty(Get("code_challenge"));
        string? code = null;
        if (valid) lock (store.Gate) code = store.IssueCode(redirect!, Get("code_challenge")!);
        return Results.Redirect(QueryHelpers.AddQueryString(redirect!, new Dictionary<string, string?>
        {
            [valid ? "code" : "error"] = valid ? code : "invalid_request",
            ["state"] = Get("state"),
        }));
    }

    /// <summary>Authenticates, replays or refuses an Idempotency-Key, then runs the work under the store's lock.</summary>
    private static async Task Handle(HttpContext h, PosStore store, Access access, Work work)
    {
        var body = await new StreamReader(h.Request.Body).ReadToEndAsync();
        var bearer = AuthenticationHeaderValue.TryParse(h.Request.Headers.Authorization, out var auth)
            && auth.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase) ? auth.Parameter : null;
        var key = h.Request.Headers["Idempotency-Key"].ToString();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{h.Request.Method} {h.Request.Path}\n{body}")));
        await Write(h, Answer(store, () =>
        {
            PosStore.TerminalRecord? terminal = null;
            if (access != Access.User)
            {
                terminal = store.Authenticate(bearer) ?? throw PosStore.Fail(401, "terminal_unauthorized", "This terminal's credential isn't valid.");
                if (access == Access.Paid && !store.IsSubscriptionActive(terminal.MerchantId))
                    throw PosStore.Fail(403, "subscription_inactive", "The Belrorel subscription is inactive.");
            }
            var scope = key.Length == 0 ? null : $"{terminal?.Id ?? bearer}|{key}";
            if (scope is not null && store.Replays.TryGetValue(scope, out var seen))
                return seen.Hash == hash ? seen : throw PosStore.Fail(409, "idempotency_key_reused", "This Idempotency-Key came with another request.");
            var reply = Answer(store, () => work(terminal, bearer, body));
            if (scope is not null && reply.Status < 500) store.Replays[scope] = (hash, reply.Status, reply.Json);
            return reply;
        }));
    }

    /// <summary>Runs under the store's lock; a (hash, status, json) result is passed through as an answer.</summary>
    private static (string Hash, int Status, string? Json) Answer(PosStore store, Func<object?> work)
    {
        lock (store.Gate)
        {
            try
            {
                return work() switch
                {
                    ValueTuple<string, int, string?> ready => ready,
                    null => ("", 204, null),
                    var answer => ("", 200, JsonSerializer.Serialize(answer, answer.GetType(), Json)),
                };
            }
            catch (ApiException e)
            {
                return ("", e.Status, JsonSerializer.Serialize(e.Body, e.Body.GetType(), Json));
            }
            catch (JsonException e)
            {
                return ("", 400, JsonSerializer.Serialize(new ApiError("invalid_request", e.Message), Json));
            }
        }
    }

    private static async Task Write(HttpContext h, (string Hash, int Status, string? Json) reply)
    {
        h.Response.StatusCode = reply.Status;
        if (reply.Json is null) return;
        h.Response.ContentType = "application/json";
        await h.Response.WriteAsync(reply.Json);
    }

    private static T Read<T>(string body) =>
        JsonSerializer.Deserialize<T>(body, Json) ?? throw PosStore.Fail(400, "invalid_request", "The body is empty.");

    private static string? Query(HttpContext h, string name) => h.Request.Query[name].FirstOrDefault();

    private static string Route(HttpContext h, string name) => h.GetRouteValue(name) as string ?? "";
}
