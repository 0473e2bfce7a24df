/*
 * Supplies the PKCE and state values for the browser sign-in: a random verifier and its SHA-256
 * challenge, a random state with a timing-independent comparison, and the authorize URL that
 * carries them. All random values come from RandomNumberGenerator and are encoded with Base64Url.
 */
using System.Security.Cryptography;
using System.Text;

namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>Proof Key for Code Exchange primitives (RFC 7636): verifier, S256 challenge, authorize URL.</summary>
public static class Pkce
{
    /// <summary>RFC 7636 verifier: 48 random bytes → a 64-char base64url string (43..128 allowed).</summary>
    public static string CreateVerifier() => Base64Url(RandomNumberGenerator.GetBytes(48));

    /// <summary>S256 challenge: base64url(SHA256(ASCII(verifier))).</summary>
    public static string ChallengeFor(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>Anti-CSRF state: 24 random bytes → a 32-char base64url string.</summary>
    public static string CreateState() => Base64Url(RandomNumberGenerator.GetBytes(24));

    /// <summary>Constant-time comparison of the state echoed back by the browser against what we sent.</summary>
    public static bool StateMatches(string? expected, string? actual)
    {
        // A missing or empty value on either side never matches, so a callback without state is
        // always rejected.
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(actual))
        {
            return false;
        }

        // FixedTimeEquals returns false for inputs of different length and otherwise takes the
        // same time wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }

    /// <summary>The browser /authorize URL. The scope contains a space — escaped, never with '+'.</summary>
    public static Uri BuildAuthorizeUrl(
        Uri authorizeEndpoint,
        string clientId,
        string redirectUri,
        string scope,
        string codeChallenge,
        string state,
        string? prompt = null)
    {
        var pairs = new List<(string Key, string Value)>
        {
            ("response_type", "code"),
            ("client_id", clientId),
            ("redirect_uri", redirectUri),
            ("scope", scope),
            ("code_challenge", codeChallenge),
            ("code_challenge_method", "S256"),
            ("state", state),
        };

        // The prompt parameter is added only when set; a null or empty value leaves it out
        // entirely.
        if (!string.IsNullOrEmpty(prompt))
        {
            pairs.Add(("prompt", prompt));
        }

        // EscapeDataString encodes a space as %20 and also escapes '&' and '=', so values can't
        // split the query.
        var query = string.Join("&", pairs.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
        // GetLeftPart(UriPartial.Path) drops any query or fragment already on the endpoint before
        // the new query is appended.
        return new Uri(authorizeEndpoint.GetLeftPart(UriPartial.Path) + "?" + query);
    }

    /// <summary>
    /// For example, a 32-byte SHA-256 hash is 44 base64 characters ending in one '='; trimming it
    /// leaves 43 characters, and '+' and '/' become '-' and '_'.
    /// </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
