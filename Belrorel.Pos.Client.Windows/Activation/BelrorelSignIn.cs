/*
 * Runs an OAuth authorization-code sign-in with PKCE in the system browser and returns a user
 * token or a reason it failed. SignInAsync binds a loopback port, opens the authorize URL, waits
 * in WaitForCallbackAsync for the browser to return with a code and a matching state, and then
 * posts the code with its verifier in RedeemCodeAsync. Only one attempt runs at a time: _signInCts
 * and _cancelledByUser are shared under _gate with Cancel, which can end the attempt from another
 * thread. A five-minute timeout and the caller's token both end the wait, and the catch block
 * tells them apart.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Belrorel.Pos.Client.Windows.Activation;

public sealed class BelrorelSignIn : IBelrorelSignIn
{
    /// <summary>
    /// The named HttpClient is created through the factory under this name, so any registration
    /// that configures it has to use the same string.
    /// </summary>
    public const string HttpClientName = "Belrorel.Auth";

    /// <summary>How long the cashier has to complete the browser flow before the attempt is dropped.</summary>
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly BelrorelAuthOptions _options;
    private readonly ILogger<BelrorelSignIn> _logger;
    private readonly Func<Uri, bool> _openBrowser;
    /// <summary>
    /// Guards _signInCts and _cancelledByUser, which SignInAsync and Cancel touch from different
    /// threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Non-null only while an attempt is running; it doubles as the "already in progress" flag and
    /// is how Cancel reaches the attempt.
    /// </summary>
    private CancellationTokenSource? _signInCts;
    /// <summary>
    /// Set by Cancel so a cancellation it caused is reported as Cancelled rather than as a timeout.
    /// </summary>
    private bool _cancelledByUser;

    public BelrorelSignIn(
        IHttpClientFactory httpClientFactory,
        BelrorelAuthOptions options,
        ILogger<BelrorelSignIn> logger,
        Func<Uri, bool>? openBrowser = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
        // An injected opener lets the browser step be replaced; returning false is reported as a
        // failure to open the browser.
        _openBrowser = openBrowser ?? OpenInSystemBrowser;
    }

    public async Task<SignInResult> SignInAsync(CancellationToken cancellationToken)
    {
        // The linked source carries the caller's token, the timeout and Cancel together, so any
        // one of them stops the port wait and the callback wait.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate)
        {
            if (_signInCts is not null)
            {
                // A second concurrent call returns at once and leaves the running attempt's state
                // untouched.
                return new SignInResult.Failed("A sign-in is already in progress in your browser.");
            }

            _signInCts = cts;
            _cancelledByUser = false;
        }

        // The timeout covers only the steps that use cts.Token: the callback wait, not the later
        // code redemption.
        cts.CancelAfter(SignInTimeout);

        TcpListener? listener = null;
        try
        {
            // Bind the first free port in the registered set.
            var port = 0;
            // Ports are tried in the configured order; the first one that starts wins, and a
            // SocketException only moves on to the next.
            foreach (var candidate in _options.LoopbackPorts)
            {
                try
                {
                    var tcp = new TcpListener(IPAddress.Loopback, candidate)
                    {
                        ExclusiveAddressUse = true,
                    };
                    tcp.Start();
                    listener = tcp;
                    port = candidate;
                    break;
                }
                catch (SocketException)
                {
                    // That port is busy — try the next one.
                }
            }

            // Reached only when every configured port threw, so the message lists them all.
            if (listener is null)
            {
                return new SignInResult.Failed(
                    "Couldn't open a local port for the sign-in (ports "
                    + string.Join(", ", _options.LoopbackPorts)
                    + " are in use). Close other apps and try again.");
            }

            var verifier = Pkce.CreateVerifier();
            var state = Pkce.CreateState();
            // The redirect URI includes the port actually bound, and the same string is sent again
            // when redeeming, so both requests present an identical value.
            var redirectUri = BelrorelAuthOptions.RedirectUriFor(port);
            var authorizeUrl = Pkce.BuildAuthorizeUrl(
                _options.AuthorizeEndpoint,
                _options.ClientId,
                redirectUri,
                _options.Scope,
                Pkce.ChallengeFor(verifier),
                state,
                _options.Prompt);

            if (!_openBrowser(authorizeUrl))
            {
                return new SignInResult.Failed("Couldn't open your web browser.");
            }

            // Returns only a callback whose state matched, or whose outcome was an error;
            // everything else keeps it waiting until cancellation.
            var callback = await WaitForCallbackAsync(listener, state, cts.Token);
            listener.Stop();
            // Clearing the reference stops the finally block from stopping the listener a second
            // time.
            listener = null;

            // access_denied is how a refusal in the browser comes back, so it counts as a
            // cancellation, not a failure.
            if (callback.Error == "access_denied")
            {
                return new SignInResult.Cancelled();
            }

            if (callback.Error is not null || callback.Code is null)
            {
                return new SignInResult.Failed("Belrorel didn't complete the sign-in (" + (callback.Error ?? "no code") + ").");
            }

            // Redemption gets the caller's token, not cts.Token, so neither the timeout nor Cancel
            // stops it once the code is in hand.
            return await RedeemCodeAsync(callback.Code, redirectUri, verifier, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Either the person cancelled, or no callback arrived before the timeout. Distinguish
            // the two by who asked for the cancellation.
            bool cancelledByUser;
            lock (_gate)
            {
                cancelledByUser = _cancelledByUser;
            }

            // For example, a timeout alone leaves both flags false and gives Failed, while Cancel
            // or the caller's own token gives Cancelled.
            var userWalkedAway = cancellationToken.IsCancellationRequested || cancelledByUser;
            return userWalkedAway
                ? new SignInResult.Cancelled()
                : new SignInResult.Failed("The sign-in wasn't completed in the browser. Try again when you're ready.");
        }
        finally
        {
            // Releases the port on every early return or exception.
            listener?.Stop();
            lock (_gate)
            {
                // Clearing this under the lock lets the next SignInAsync start and makes a later
                // Cancel a no-op.
                _signInCts = null;
            }
        }
    }

    /// <summary>
    /// Safe to call with no attempt running; it then returns without doing anything.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            if (_signInCts is null)
            {
                return;
            }

            _cancelledByUser = true;
            try
            {
                _signInCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The attempt settled between the check and the call.
            }
        }
    }

    private async Task<SignInResult> RedeemCodeAsync(
        string code,
        string redirectUri,
        string verifier,
        CancellationToken cancellationToken)
    {
        // The verifier proves that the party redeeming the code is the one that built the
        // challenge in the authorize URL.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = _options.ClientId,
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["code_verifier"] = verifier,
        };

        HttpResponseMessage response;
        string body;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(form),
            };
            // The filter below treats a TaskCanceledException as an unreachable server only when
            // the caller did not cancel; a caller cancellation propagates to SignInAsync and
            // becomes Cancelled.
            response = await client.SendAsync(request, cancellationToken);
            body = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException ||
                                   (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _logger.LogWarning(ex, "Belrorel token endpoint unreachable");
            return new SignInResult.Failed("Couldn't reach Belrorel to finish the sign-in. Check your connection and try again.");
        }

        // The response is disposed on every path after this point, including the failure return.
        using var tokenResponse = response;

        System.Text.Json.Nodes.JsonObject? node = null;
        try
        {
            // A body that parses to an array or a scalar also leaves node null and falls through
            // to the rejection path.
            node = System.Text.Json.Nodes.JsonNode.Parse(body) as System.Text.Json.Nodes.JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            // Not JSON — handled like any other rejected grant below.
        }

        // Success needs a 2xx status and a non-empty string access_token; anything else, even a
        // 2xx, is a rejection.
        if (tokenResponse.IsSuccessStatusCode
            && node is not null
            && node["access_token"] is System.Text.Json.Nodes.JsonValue tokenValue
            && tokenValue.TryGetValue<string>(out var accessToken)
            && accessToken.Length > 0)
        {
            // A grant with no expiry falls back to a quarter of an hour.
            var expiresIn = node["expires_in"] is System.Text.Json.Nodes.JsonValue e
                            && e.TryGetValue<int>(out var seconds)
                ? seconds
                : 900;
            return new SignInResult.Success(
                new BelrorelUserToken(accessToken, DateTimeOffset.UtcNow.AddSeconds(expiresIn)));
        }

        // Only the status code is logged, never the body.
        _logger.LogWarning("Belrorel token endpoint returned {Status}", (int)tokenResponse.StatusCode);
        return new SignInResult.Failed("Belrorel didn't accept the sign-in. Please try again.");
    }

    /// <summary>
    /// Waits for the browser to come back to the loopback listener with the authorization code.
    /// Everything that isn't the callback — the browser's own /favicon.ico request, a port scan,
    /// a second stray connection — gets a 404 and a fresh wait, so one bad request can't end the
    /// sign-in. Timing out is <see cref="SignInTimeout"/>, enforced by the caller's cancellation
    /// token.
    /// </summary>
    private static async Task<LoopbackCallback> WaitForCallbackAsync(
        TcpListener listener,
        string expectedState,
        CancellationToken cancellationToken)
    {
        // Each pass handles one connection; the loop ends only by returning an accepted callback
        // or by cancellation thrown out of the accept or a read.
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync(cancellationToken);
            using (client)
            {
                await using var stream = client.GetStream();
                var requestLine = string.Empty;
                byte[] response;

                try
                {
                    // Cap the read: a few hundred bytes of header never get near it, and a stray
                    // connection with no newline can't grow the buffer.
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // Each connection gets ten seconds to send its request line, so one silent
                    // connection can't hold the listener for the whole timeout.
                    readCts.CancelAfter(TimeSpan.FromSeconds(10));
                    requestLine = await ReadRequestHeadAsync(stream, readCts.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A connection that opened and went quiet — not our callback.
                    continue;
                }
                catch (IOException)
                {
                    // A connection that drops while being read is skipped like a silent one.
                    continue;
                }

                var callback = LoopbackCallback.Parse(requestLine);
                var accepted = false;
                if (!callback.IsCallback)
                {
                    // Requests that aren't the callback path are answered and then ignored.
                    response = LoopbackCallback.NotFound;
                }
                else if (!Pkce.StateMatches(expectedState, callback.State))
                {
                    // Someone else's request, or ours minus the CSRF check — either way, no code.
                    response = LoopbackCallback.Page(
                        "Sign-in couldn't be completed",
                        "This sign-in link doesn't match the one DalteVex started. Please try again from the terminal.");
                }
                else if (callback.Error is not null || callback.Code is null)
                {
                    // The error or missing code is returned as-is; SignInAsync decides between
                    // Cancelled and Failed.
                    response = LoopbackCallback.Page(
                        "Sign-in was cancelled",
                        "You can close this window and return to DalteVex.");
                    accepted = true;
                }
                else
                {
                    response = LoopbackCallback.Page(
                        "You're signed in",
                        "You can close this window and return to DalteVex.");
                    accepted = true;
                }

                try
                {
                    // The page is written before returning so the browser shows a result; a write
                    // failure doesn't change the outcome.
                    await stream.WriteAsync(response, cancellationToken);
                }
                catch (IOException)
                {
                    // The browser already has its OAuth code and isn't reading any more.
                }

                if (accepted)
                {
                    return callback;
                }
            }
        }
    }

    private static async Task<string> ReadRequestHeadAsync(Stream stream, CancellationToken cancellationToken)
    {
        // The 8 KiB buffer is the hard limit; the loop stops at the first newline, at end of
        // stream, or when the buffer is full.
        var buffer = new byte[8 * 1024];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken);
            if (read == 0)
            {
                break;
            }

            total += read;
            if (Array.IndexOf(buffer, (byte)'\n', 0, total) >= 0)
            {
                break;
            }
        }

        // Bytes after the first newline that came in the same read are kept too; a peer that
        // closes at once yields an empty string.
        return System.Text.Encoding.ASCII.GetString(buffer, 0, total);
    }

    private static bool OpenInSystemBrowser(Uri url)
    {
        try
        {
            // Shell execution hands the URL to the user's default handler instead of starting a
            // process by that name.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            // No handler, or the sandbox refused — the caller says so.
            return false;
        }
    }
}
