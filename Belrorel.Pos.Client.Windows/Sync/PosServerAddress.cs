/*
 * Chooses the base URI for the POS API by reading one environment variable and using it only if it
 * is a non-blank absolute URL with an allowed scheme; otherwise it uses the built-in default. The
 * parameterless Resolve passes the real process environment, the default and the HTTPS-only flag
 * to the overload, so running code always rejects plain-HTTP overrides. Tests call the overload
 * with their own lookup and flag.
 */
namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>
/// The POS server address this exe talks to. The server is a single shared
/// deployment with one public address across all tiers — there is no per-tier
/// server. The URL is configuration so it can move without a code change.
/// </summary>
public static class PosServerAddress
{
    /// <summary>The shared public POS API, addressed by hostname (never an IP literal).</summary>
    public const string Production = "https://pos.example";

    /// <summary>Local development API, used only via the <see cref="EnvironmentVariable"/> override.</summary>
    public const string Development = "http://localhost:5000";

    /// <summary>
    /// When set to an absolute <c>http(s)</c> URL, overrides <see cref="Default"/>. An
    /// installed client normally leaves this unset and talks to production; it exists so
    /// QA and developers can point a build at a different server without a code change.
    /// </summary>
    public const string EnvironmentVariable = "DALTEVEX_API_BASE_URL";

    /// <summary>The default server used when the override is not set. An installed client
    /// talks to production; point at a different server only via the
    /// <see cref="EnvironmentVariable"/> override.</summary>
    private const string Default = Production;

    /// <summary>When true, a non-HTTPS override from <see cref="EnvironmentVariable"/> is ignored.</summary>
    /// <remarks>
    /// Shipped builds keep this on so a forged or mistyped environment variable cannot point
    /// the POS transport at plain HTTP. Tests that call <see cref="Resolve(Func{string,string}, string, bool)"/>
    /// pass an explicit flag when they need the HTTP path.
    /// </remarks>
    private const bool HttpsOnlyOverrides = true;

    /// <summary>
    /// Resolves the server address, preferring the override env var over
    /// <see cref="Default"/>.
    /// </summary>
    public static Uri Resolve()
        => Resolve(Environment.GetEnvironmentVariable, Default, HttpsOnlyOverrides);

    /// <summary>
    /// Core resolution, injectable for tests so they never touch process-global
    /// environment state.
    /// </summary>
    public static Uri Resolve(Func<string, string?> getEnv, string defaultAddress, bool httpsOnly)
    {
        // The lookup gets the variable-name constant, so a test fake must answer for that exact
        // name.
        var value = getEnv(EnvironmentVariable);
        // Any failed check falls through to the default without an error: blank, a relative value
        // such as "api/v1", a scheme such as ftp, or http while httpsOnly is true; trimming first
        // lets a value padded with spaces still parse.
        if (!string.IsNullOrWhiteSpace(value)
            && Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (!httpsOnly && uri.Scheme == Uri.UriSchemeHttp)))
        {
            // The parsed override is returned whole, including any path or query it carries.
            return uri;
        }

        // The default skips the scheme check, and a malformed defaultAddress makes the Uri
        // constructor throw UriFormatException.
        return new Uri(defaultAddress);
    }
}
