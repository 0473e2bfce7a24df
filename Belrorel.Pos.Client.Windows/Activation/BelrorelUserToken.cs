/*
 * Holds an access token and its expiry, and IsValid needs strictly more than 30 seconds remaining,
 * so exactly 30 fails.
 */
namespace Belrorel.Pos.Client.Windows.Activation;

public sealed record BelrorelUserToken(string AccessToken, DateTimeOffset ExpiresAt)
{
    /// <summary>Valid only while at least 30 seconds of life remain.</summary>
    public bool IsValid(DateTimeOffset now) => ExpiresAt - now > TimeSpan.FromSeconds(30);
}
