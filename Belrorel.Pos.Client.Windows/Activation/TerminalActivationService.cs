/*
 * Registers this computer with the POS server, keeps its subscription status and display names
 * current, and unregisters it, all through a named HTTP client from the factory. Activation posts
 * device details with the caller's bearer token and checks that the reply has a credential and
 * three parseable IDs. It then applies the reply to the local database in a short-lived scope, and
 * only after that updates the shared TerminalSession and then SessionState. Refresh commits its
 * results only if the server answered for the terminal that was current when the call began.
 * Network, timeout and JSON failures come back as result values or false rather than exceptions,
 * and server error codes become staff-facing messages.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>
/// Activates, refreshes and deactivates this terminal against the POS server; on success
/// the terminal identity is captured and the per-tenant database is seeded/confirmed for this
/// merchant.
/// </summary>
public sealed class TerminalActivationService
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Shared terminal identity holder: read for DeviceId, TerminalId and IsActivated, and changed
    /// on activation, refresh and deactivation.
    /// </summary>
    private readonly TerminalSession _terminal;
    private readonly SessionState _session;
    /// <summary>
    /// Each database step opens its own scope, so the service keeps no ClientDbContext between
    /// calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TerminalActivationService> _logger;

    public TerminalActivationService(
        IHttpClientFactory httpClientFactory,
        TerminalSession terminal,
        SessionState session,
        IServiceScopeFactory scopeFactory,
        ILogger<TerminalActivationService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _terminal = terminal;
        _session = session;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Cancellation requested by the caller is not caught here and propagates. A
    /// TaskCanceledException without that request is treated as a timeout.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(
        string accessToken, string? ownerPin, CancellationToken cancellationToken)
    {
        // The device ID is read once, so the same value is sent to the server and handed to
        // ApplyActivationAsync.
        var deviceId = _terminal.DeviceId();
        var request = new TerminalActivationRequest
        {
            DeviceId = deviceId,
            DeviceName = Environment.MachineName,
            AppVersion = AppVersion(),
            OsVersion = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            OwnerPin = ownerPin,
        };

        TerminalActivationResponse? response;
        try
        {
            var client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
            // The bearer token is attached to this one request message, so the shared named
            // client's default headers are left unchanged.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/v1/terminals/activate")
            {
                Content = JsonContent.Create(request),
            };
            httpRequest.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            using var httpResponse = await client.SendAsync(httpRequest, cancellationToken);
            // Example: a 422 response with error "owner_pin_required" maps to OwnerPinRequired, so
            // the caller can ask for a PIN and call again.
            if (!httpResponse.IsSuccessStatusCode)
            {
                var status = (int)httpResponse.StatusCode;
                var body = await ReadErrorAsync(httpResponse, cancellationToken);
                return MapActivationError(status, body);
            }

            response = await httpResponse.Content
                .ReadFromJsonAsync<TerminalActivationResponse>(cancellationToken);
        }
        catch (HttpRequestException e)
        {
            return new ActivationResult.Unavailable($"Couldn't reach the POS server: {e.Message}");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ActivationResult.Unavailable("The POS server didn't answer in time.");
        }
        catch (System.Text.Json.JsonException)
        {
            return new ActivationResult.Failure("Unexpected response from the POS server.");
        }

        // All five checks must pass; a blank credential or any unparseable ID rejects the reply
        // before anything local is changed.
        if (response is null
            || string.IsNullOrWhiteSpace(response.TerminalCredential)
            || !MerchantId.TryParse(response.Merchant?.Id, out var merchantId)
            || !LocationId.TryParse(response.Location?.Id, out var locationId)
            || !TerminalId.TryParse(response.Terminal?.Id, out var terminalId))
        {
            return new ActivationResult.Failure("The POS server didn't return a usable activation.");
        }

        ActivationApplyResult applied;
        // The scope, and its database context, is disposed before the in-memory session state is
        // touched.
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            var database = scope.ServiceProvider.GetRequiredService<ClientDbContext>();
            applied = await LocalTerminalIdentity.ApplyActivationAsync(
                database, response, deviceId, cancellationToken);
        }

        if (applied.PreviousDataCleared)
        {
            _logger.LogWarning(
                "Activation switched this computer to merchant {MerchantId} / terminal {TerminalId}; " +
                "previous local data cleared ({Unsynced} unsynced outbox rows, backup {Backup})",
                merchantId, terminalId, applied.DiscardedUnsyncedCount, applied.BackupPath ?? "none");
        }

        // The blank-credential check above guarantees a value here. The subscription is derived
        // from the reply's status and grace end.
        _terminal.OnActivated(response.TerminalCredential!, merchantId, terminalId,
            SubscriptionState.FromStatus(response.Subscription?.Status, response.Subscription?.GraceEndsAt));
        // Session context comes from the locally applied result rather than straight from the
        // server reply.
        _session.SetTerminalContext(applied.Context.Merchant, applied.Context.Location, applied.Context.Terminal);

        _logger.LogInformation("Terminal {TerminalId} activated for merchant {MerchantId}",
            terminalId, merchantId);

        return new ActivationResult.Success(applied.Context, applied);
    }

    /// <summary>
    /// Returns true only when the server answered for the current terminal and its subscription was
    /// updated. Any failure keeps the existing identity untouched.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken cancellationToken)
    {
        var currentTerminal = _terminal.TerminalId;
        if (currentTerminal is null)
        {
            return false;
        }

        TerminalMeResponse? me;
        try
        {
            var client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
            using var response = await client.GetAsync("/api/v1/terminals/me", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Keep the current identity; retry later.
                return false;
            }

            me = await response.Content.ReadFromJsonAsync<TerminalMeResponse>(cancellationToken);
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException
            || (e is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _logger.LogDebug(e, "Terminal status refresh failed");
            return false;
        }

        if (me is null
            || !TerminalId.TryParse(me.Terminal?.Id, out var answeredFor)
            || answeredFor != currentTerminal.Value)
        {
            // Race: the terminal was replaced or deactivated while this call was in flight.
            return false;
        }

        // The subscription is set before the names are applied. If ApplyNamesAsync returns null,
        // the session context is left as it was.
        _terminal.SetSubscription(
            SubscriptionState.FromStatus(me.Subscription?.Status, me.Subscription?.GraceEndsAt));

        TerminalContext? updated;
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            var database = scope.ServiceProvider.GetRequiredService<ClientDbContext>();
            updated = await LocalTerminalIdentity.ApplyNamesAsync(database, me, cancellationToken);
        }

        // TerminalId is checked again because the awaited database work leaves room for a
        // deactivation or re-activation to replace the terminal.
        if (updated is not null && _terminal.TerminalId == currentTerminal)
        {
            _session.SetTerminalContext(updated.Merchant, updated.Location, updated.Terminal);
        }

        return true;
    }

    /// <summary>
    /// An already inactive terminal reports success without a network call. A 401 also counts as
    /// success and clears the local identity; any other failure leaves it in place.
    /// </summary>
    public async Task<DeactivationResult> DeactivateAsync(CancellationToken cancellationToken)
    {
        if (!_terminal.IsActivated)
        {
            return new DeactivationResult.Success();
        }

        try
        {
            var client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
            using var response = await client.PostAsync("/api/v1/terminals/me/deactivate", null, cancellationToken);
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _terminal.Clear();
                return new DeactivationResult.Success();
            }

            return new DeactivationResult.Failure($"Couldn't deactivate (HTTP {(int)response.StatusCode}).");
        }
        catch (Exception e) when (e is HttpRequestException
            || (e is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new DeactivationResult.Failure($"Couldn't reach the POS server: {e.Message}");
        }
    }

    /// <summary>
    /// Specific (status, code) pairs are matched first; 401 and 503 match any code, and a 403 or
    /// 422 with an unlisted code falls through to the default. Example: 500 with no body gives
    /// "Activation failed (HTTP 500)". A 409 with error "conflict" and no detail gives "Activation
    /// failed (HTTP 409): conflict".
    /// </summary>
    internal static ActivationResult MapActivationError(int status, ApiErrorBody? body)
    {
        var code = body?.Error;
        // Whitespace-only detail counts as absent, so the built-in fallback text is used instead.
        var detail = string.IsNullOrWhiteSpace(body?.Detail) ? null : body!.Detail;
        return (status, code) switch
        {
            (403, "subscription_required") => new ActivationResult.SubscriptionRequired(
                detail ?? "This Belrorel account has no active subscription that includes DalteVex.",
                body?.PlanId),
            (403, "not_authorized") => new ActivationResult.NotAuthorized(
                detail ?? "Only the merchant's Owner or a Manager can activate a terminal."),
            (422, "owner_pin_required") => new ActivationResult.OwnerPinRequired(),
            (422, "weak_pin") => new ActivationResult.WeakPin(
                detail ?? "That PIN is too easy to guess. Choose a different one."),
            (401, _) => new ActivationResult.SignInExpired(),
            (503, _) => new ActivationResult.Unavailable(
                detail ?? "Belrorel couldn't confirm the subscription right now. Try again in a moment."),
            (400, _) => new ActivationResult.Failure(
                detail ?? "The activation request was rejected (invalid_request)."),
            _ => new ActivationResult.Failure(
                string.Join(": ", new[] { $"Activation failed (HTTP {status})", detail ?? code }
                    .Where(s => s is not null))),
        };
    }

    /// <summary>
    /// An empty, non-JSON or wrongly typed body yields null instead of throwing, so the mapping
    /// falls back to its default messages.
    /// </summary>
    private static async Task<ApiErrorBody?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ApiErrorBody>(cancellationToken);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: informational version "1.4.2+abc123" becomes "1.4.2". Without that attribute the
    /// assembly version is used, and "0.0.0" is the last resort.
    /// </summary>
    private static string AppVersion()
    {
        var informational = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        return informational?.Split('+')[0]
               ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
               ?? "0.0.0";
    }
}

/// <summary>
/// JSON body for the activation POST; Platform is always "Windows" unless set explicitly.
/// </summary>
public sealed record TerminalActivationRequest
{
    public required string DeviceId { get; init; }
    public string Platform { get; init; } = "Windows";
    public string? DeviceName { get; init; }
    public string? AppVersion { get; init; }
    public string? OsVersion { get; init; }
    /// <summary>
    /// A null PIN is left out of the JSON entirely, so the server receives no OwnerPin property
    /// rather than an explicit null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? OwnerPin { get; init; }
}
