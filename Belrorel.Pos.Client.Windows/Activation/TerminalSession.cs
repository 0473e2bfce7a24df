/*
 * Keeps the terminal's activation and subscription state behind one lock and keeps it in step with
 * the server. TerminalSession loads a checked credential record from the secret store when it is
 * constructed. Every change writes the store first, then updates memory, then raises its events
 * outside the lock. TerminalCredentialHandler sits in the HTTP pipeline: it adds the credential to
 * outbound requests, and each response it authorized passes its subscription header and its typed
 * 401 or 403 code back to the session. SubscriptionState turns both the body status and the header
 * rider into one value.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>
/// What <c>GET terminal/me</c> reports about the caller's subscription, and the rider the
/// terminal reads off every authenticated terminal response: the status kind plus, within the
/// grace period, the moment the grace ends.
/// </summary>
public sealed record SubscriptionState(
    SubscriptionStatusKind Status,
    DateTimeOffset? GraceEndsAt = null)
{
    /// <summary>
    /// Shared instance that FromStatus returns for null, blank, "active" or any unknown text, so an
    /// unknown status never blocks sales. Record equality makes a fresh Active with no end date
    /// compare equal to it.
    /// </summary>
    public static readonly SubscriptionState Active = new(SubscriptionStatusKind.Active);

    /// <summary>Parses the wire shape (<c>"active"</c> / <c>"grace"</c> / <c>"inactive"</c>).</summary>
    public static SubscriptionState FromStatus(string? status, DateTimeOffset? graceEndsAt) =>
        status?.Trim().ToLowerInvariant() switch
        {
            "grace" => new SubscriptionState(SubscriptionStatusKind.Grace, graceEndsAt),
            "inactive" => new SubscriptionState(SubscriptionStatusKind.Inactive, graceEndsAt),
            _ => Active,
        };

    /// <summary>
    /// Parses the <c>X-Pos-Subscription</c> response header (<c>"grace; ends=&lt;RFC 3339&gt;"</c>);
    /// anything else -- including the header's absence -- is no information, so null.
    /// </summary>
    public static SubscriptionState? FromHeader(string? value)
    {
        // Only a grace rider is recognised here; a header reading "active" or "inactive" also
        // returns null, so this never produces Active or Inactive.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Example: "grace; ends=\"<timestamp>\"" splits to ["grace", "ends=\"<timestamp>\""], and
        // empty segments such as those from ";;" are dropped.
        var parts = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || !parts[0].Equals("grace", StringComparison.OrdinalIgnoreCase)) return null;
        DateTimeOffset? endsAt = null;
        // Later parts are read as key=value. Parts with no '=' or an empty key ("=x") are skipped,
        // an unparsable ends value leaves endsAt unchanged, and if ends appears twice the last
        // parsable one wins.
        foreach (var part in parts.Skip(1))
        {
            var equals = part.IndexOf('=');
            // The value is trimmed and its quotes removed, and AssumeUniversal makes a timestamp
            // with no offset count as UTC.
            if (equals > 0 && part[..equals].Trim().Equals("ends", StringComparison.OrdinalIgnoreCase)
                && DateTimeOffset.TryParse(
                    part[(equals + 1)..].Trim().Trim('"'),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsed))
                endsAt = parsed;
        }
        // A bare "grace" with no usable ends part still counts as grace, only with a null end.
        return new SubscriptionState(SubscriptionStatusKind.Grace, endsAt);
    }
}

/// <summary>
/// Only Inactive blocks sales (see SalesBlocked); a terminal in Grace can still sell.
/// </summary>
public enum SubscriptionStatusKind
{
    Active,
    Grace,
    Inactive,
}

/// <summary>
/// The terminal's single credential holder. Held in memory, mirrored to encrypted
/// <see cref="ISecretStore"/> entries only so the terminal survives a restart without signing in
/// again. A refused credential (<c>terminal_unauthorized</c>) deactivates through
/// <see cref="OnTerminalUnauthorized"/>; a subscription problem (<c>subscription_inactive</c>)
/// only changes the held subscription state.
/// </summary>
public sealed class TerminalSession
{
    /// <summary>Secret-store entry names.</summary>
    public const string CredentialSecretName = "terminal.dat";
    /// <summary>
    /// Clear does not remove this entry, so the device keeps the same identity across deactivation
    /// and re-activation.
    /// </summary>
    public const string DeviceIdSecretName = "device.dat";

    private const string RevokedNotice =
        "This terminal's activation was revoked. Sign in with Belrorel to activate it again.";

    private readonly ISecretStore _store;
    /// <summary>
    /// Guards _activation, _subscription and _pendingNotice; events are always raised after the
    /// lock is released, so handlers never run while holding it.
    /// </summary>
    private readonly object _gate = new();
    private StoredActivation? _activation;
    /// <summary>
    /// Starts as Active and is reset to Active by Clear, so a deactivated terminal never reports
    /// sales as blocked.
    /// </summary>
    private SubscriptionState _subscription = SubscriptionState.Active;
    /// <summary>
    /// Only Clear sets it, and OnActivated or ConsumeNotice wipe it, so a notice is handed out at
    /// most once.
    /// </summary>
    private string? _pendingNotice;

    public TerminalSession(ISecretStore store)
    {
        _store = store;
        // Runs synchronously in the constructor; only JSON errors are caught there, so any other
        // store failure propagates out of construction.
        _activation = Load(store);
    }

    public bool IsActivated { get { lock (_gate) return _activation is not null; } }

    public string? Credential { get { lock (_gate) return _activation?.Credential; } }

    public TerminalId? TerminalId
    {
        get
        {
            // Ids are held as strings and parsed on every read; Load has already checked that they
            // parse, and OnActivated stores them from typed ids.
            lock (_gate) return _activation is null ? null : Primitives.Ids.TerminalId.Parse(_activation.TerminalId);
        }
    }

    public MerchantId? MerchantId
    {
        get
        {
            lock (_gate) return _activation is null ? null : Primitives.Ids.MerchantId.Parse(_activation.MerchantId);
        }
    }

    public SubscriptionState Subscription { get { lock (_gate) return _subscription; } }

    /// <summary>
    /// Reads Subscription under the lock, so the value is current when read but can change right
    /// afterwards.
    /// </summary>
    public bool SalesBlocked => Subscription.Status == SubscriptionStatusKind.Inactive;

    /// <summary>Raised when the held subscription changes. Marshalling onto the UI thread is the observer's job.</summary>
    public event EventHandler? SubscriptionChanged;

    /// <summary>Raised once when the credential is cleared for any reason (revocation included).</summary>
    public event EventHandler? Deactivated;

    /// <summary>
    /// The device's stable identity, minted on first use and persisted in the encrypted store.
    /// </summary>
    public string DeviceId()
    {
        // The lock makes the check and the save one step within this session, so two first calls
        // cannot mint two different ids.
        lock (_gate)
        {
            var stored = _store.Load(DeviceIdSecretName);
            // An absent or zero-length entry counts as missing, and a newly minted id overwrites
            // it.
            if (stored is { Length: > 0 }) return Encoding.UTF8.GetString(stored);
            // Shape: "win-" followed by the 26-character ULID in lowercase.
            var created = "win-" + Ulid.NewUlid().ToString().ToLowerInvariant();
            _store.Save(DeviceIdSecretName, Encoding.UTF8.GetBytes(created));
            return created;
        }
    }

    /// <summary>Store a completed activation. Raises <see cref="SubscriptionChanged"/>.</summary>
    public void OnActivated(string credential, MerchantId merchantId, TerminalId terminalId, SubscriptionState subscription)
    {
        var stored = new StoredActivation(credential, merchantId.ToString(), terminalId.ToString());
        lock (_gate)
        {
            // The store is written before memory changes, so if Save throws the session keeps its
            // previous state and no event fires.
            _store.Save(CredentialSecretName, JsonSerializer.SerializeToUtf8Bytes(stored));
            _activation = stored;
            _subscription = subscription;
            // A new activation drops any revocation notice that was never consumed.
            _pendingNotice = null;
        }
        // Raised every time, even when the new subscription equals the old one.
        SubscriptionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replace the held subscription state directly -- the refresher's path, fed by
    /// <c>GET terminal/me</c>. Raises <see cref="SubscriptionChanged"/> only on an actual change,
    /// and ignores the call while the terminal is not activated.
    /// </summary>
    public void SetSubscription(SubscriptionState subscription)
    {
        lock (_gate)
        {
            // Uses record value equality: a second Grace with the same end time is no change and
            // raises nothing.
            if (_activation is null || _subscription == subscription) return;
            _subscription = subscription;
        }
        SubscriptionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reconcile the header rider of any terminal-authenticated response.</summary>
    public void OnTerminalResponse(string? subscriptionHeader, bool isSuccess)
    {
        var header = SubscriptionState.FromHeader(subscriptionHeader);
        if (header is not null)
        {
            // A grace header always wins over the success flag, and returning here skips the
            // grace-clearing check below.
            SetSubscription(header);
            return;
        }
        // A success with no grace header means the subscription is no longer in the grace window
        // (it lapsed out -> inactive, and that is an error, so it never reaches here expecting a
        // state) or was reactivated; grace must not linger on a passing GET.
        if (isSuccess && Subscription.Status == SubscriptionStatusKind.Grace) SetSubscription(SubscriptionState.Active);
    }

    /// <summary>A precondition error's subscription reason (the <see cref="TerminalCredentialHandler"/> seam).</summary>
    public void OnSubscriptionInactive() =>
        SetSubscription(new SubscriptionState(SubscriptionStatusKind.Inactive, Subscription.GraceEndsAt));

    /// <summary>
    /// POS refused this terminal's CREDENTIAL with the typed code, so the credential is cleared and
    /// a new sign-in is needed. <paramref name="rejectedCredential"/> must match the held one: a
    /// request minted with an OLD credential can come back 401 after a re-activation already
    /// stored a new one -- that stale verdict must not deactivate the fresh credential.
    /// </summary>
    public void OnTerminalUnauthorized(string? rejectedCredential)
    {
        lock (_gate)
        {
            // Ignores a null credential (a request sent while not activated) and any credential
            // other than the one held; only a match clears the session with the revoked notice.
            if (rejectedCredential is null || rejectedCredential != _activation?.Credential) return;
        }
        Clear(RevokedNotice);
    }

    public void Clear(string? notice = null)
    {
        lock (_gate)
        {
            // Clearing a session that is already cleared does nothing and raises nothing, so
            // Deactivated fires at most once per activation.
            if (_activation is null) return;
            // Only the credential entry is deleted; the device id stays in the store.
            _store.Delete(CredentialSecretName);
            _activation = null;
            _subscription = SubscriptionState.Active;
            _pendingNotice = notice;
        }
        // SubscriptionChanged fires before Deactivated, so observers see the reset to Active
        // before they react to deactivation.
        SubscriptionChanged?.Invoke(this, EventArgs.Empty);
        Deactivated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Returns and forgets the deactivation notice for the next foreground sign-in screen.</summary>
    public string? ConsumeNotice()
    {
        lock (_gate)
        {
            // Reading and clearing happen in one step under the lock, so two callers cannot both
            // receive the same notice.
            var notice = _pendingNotice;
            _pendingNotice = null;
            return notice;
        }
    }

    /// <summary>
    /// Load holds an entry ONLY when it is complete; anything incomplete or undecodable is deleted
    /// and read as no activation, so the sign-in screen reappears instead of a terminal that exists
    /// on paper.
    /// </summary>
    private static StoredActivation? Load(ISecretStore store)
    {
        try
        {
            var bytes = store.Load(CredentialSecretName);
            // A missing entry simply means no activation and is not deleted.
            if (bytes is null) return null;
            var loaded = JsonSerializer.Deserialize<StoredActivation>(bytes);
            // If any field fails its check, the entry is deleted. Example: a record whose merchant
            // id does not parse is deleted, so the next start also shows sign-in.
            if (loaded is null
                || string.IsNullOrEmpty(loaded.Credential)
                || !Primitives.Ids.MerchantId.TryParse(loaded.MerchantId, out _)
                || !Primitives.Ids.TerminalId.TryParse(loaded.TerminalId, out _))
            {
                store.Delete(CredentialSecretName);
                return null;
            }
            return loaded;
        }
        catch (JsonException)
        {
            // Bytes that are not valid JSON are deleted as well; exceptions other than
            // JsonException, such as store failures, are not caught here.
            store.Delete(CredentialSecretName);
            return null;
        }
    }

    /// <summary>
    /// The JSON shape saved under CredentialSecretName; ids are held as strings and Load validates
    /// them separately.
    /// </summary>
    private sealed record StoredActivation(string Credential, string MerchantId, string TerminalId);
}

/// <summary>
/// The terminal credential rider: attaches the held credential to outbound calls, reads the
/// <c>X-Pos-Subscription</c> header off every response it authorized, and maps the typed 401 and
/// 403 error codes onto the session seams.
/// </summary>
public sealed class TerminalCredentialHandler : DelegatingHandler
{
    /// <summary>
    /// Only the first value of this header is read.
    /// </summary>
    public const string SubscriptionHeaderName = "X-Pos-Subscription";

    // The error codes the server emits for these two reactions: the credential itself
    // unhonorable, versus this merchant's subscription not providing service.
    public const string TerminalUnauthorizedError = "terminal_unauthorized";
    public const string SubscriptionInactiveError = "subscription_inactive";

    private readonly TerminalSession _session;

    public TerminalCredentialHandler(TerminalSession session)
    {
        _session = session;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Read before sending, so a 401 is matched against the credential this request actually
        // carried, even if the session changes while the request is in flight.
        var credential = _session.Credential;
        // An unauthenticated probe of /healthz must not carry the credential. An explicitly
        // supplied Authorization wins.
        var attach = request.Headers.Authorization is null
            && credential is not null
            && !string.Equals(request.RequestUri?.AbsolutePath, "/healthz", StringComparison.OrdinalIgnoreCase);
        // The /healthz check compares the whole path, ignoring case. A request that already
        // carries its own Authorization header keeps it.
        if (attach)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);

        var response = await base.SendAsync(request, cancellationToken);
        // Responses to requests this handler did not authorize, including those with a
        // caller-supplied Authorization header, leave the session untouched.
        if (!attach) return response;

        var header = response.Headers.TryGetValues(SubscriptionHeaderName, out var values) ? values.FirstOrDefault() : null;
        // Runs before the typed checks, so on a 403 with subscription_inactive a grace header is
        // applied first and then replaced by Inactive, which keeps its grace end.
        _session.OnTerminalResponse(header, response.IsSuccessStatusCode);

        // A denial the server reports as unshaped or with another code changes nothing, and the
        // typed reactions read a PEEK of the buffered body -- whoever consumes the error body
        // later still sees the content.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // Only two exact pairs cause a change: 401 with terminal_unauthorized deactivates, and
            // 403 with subscription_inactive blocks sales. A 401 carrying subscription_inactive,
            // or any other code, changes nothing.
            var code = await ReadErrorCodeAsync(response, cancellationToken);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && code == TerminalUnauthorizedError)
                _session.OnTerminalUnauthorized(credential);
            else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden && code == SubscriptionInactiveError)
                _session.OnSubscriptionInactive();
        }

        return response;
    }

    /// <summary>
    /// Reads the <c>error</c> field of a JSON error body. A bare or unshaped body carries no code
    /// and yields null, because the credential may still be fine.
    /// </summary>
    internal static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // Buffering lets the body be read here and read again by the caller.
            await response.Content.LoadIntoBufferAsync(cancellationToken);
            // Example: {"error":"subscription_inactive"} yields that code, while an array root, a
            // numeric error value or an empty body (which throws JsonException) yields null.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var code)
                && code.ValueKind == JsonValueKind.String
                    ? code.GetString()
                    : null;
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or InvalidOperationException)
        {
            // Buffering, reading and parsing failures of these types all count as no code.
            return null;
        }
    }
}
