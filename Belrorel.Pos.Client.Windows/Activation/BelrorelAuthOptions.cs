namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>
/// Public endpoints and OIDC client config.
/// </summary>
public sealed record BelrorelAuthOptions
{
    public const string ProductionAuthority = "https://auth.belrorel.example";
    public const string DevelopmentAuthority = "http://localhost:5052";
    public const string CallbackPath = "/auth/callback";
    private const string DefaultAuthority = "https://auth.belrorel.example";
    private const bool HttpsOnlyOverrides = true;

    public Uri Authority { get; init; } = new(ProductionAuthority);
    public string ClientId { get; init; } = "YOUR_CLIENT_ID";
    public string Scope { get; init; } = "openid email profile offline_access";
    public string Prompt { get; init; } = "login";

    /// <summary>Loopback ports to try, in order, when binding the OAuth redirect listener.</summary>
    public IReadOnlyList<int> LoopbackPorts { get; init; } = [53791, 53792, 53793, 53794];

    public Uri AuthorizeEndpoint => Combine(Authority, "/connect/authorize");
    public Uri TokenEndpoint => Combine(Authority, "/connect/token");

    public static string RedirectUriFor(int port) => $"http://127.0.0.1:{port}{CallbackPath}";

    /// <summary>
    /// This overload reads the real process environment and always requires https.
    /// </summary>
    public static BelrorelAuthOptions FromEnvironment() =>
        FromEnvironment(Environment.GetEnvironmentVariable, httpsOnly: true);

    /// <summary>
    /// The caller decides whether a plain http authority may override the default.
    /// </summary>
    public static BelrorelAuthOptions FromEnvironment(Func<string, string?> getEnv, bool httpsOnly)
    {
        var options = new BelrorelAuthOptions();
        var authUrl = getEnv("BELROREL_AUTH_URL");
        // A blank or unparsable value, a non-web scheme, or http while httpsOnly is set all leave
        // the production authority in place, without any error.
        if (string.IsNullOrWhiteSpace(authUrl)
            || !Uri.TryCreate(authUrl.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || (httpsOnly && uri.Scheme != Uri.UriSchemeHttps))
            return options;

        return options with { Authority = uri };
    }

    private static Uri Combine(Uri baseUri, string path)
        => new(baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + path);
}
