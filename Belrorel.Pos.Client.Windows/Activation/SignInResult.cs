/*
 * Covers the sign-in outcomes: a token on success, nothing on cancellation, or a failure message.
 */
namespace Belrorel.Pos.Client.Windows.Activation;

public abstract record SignInResult
{
    public sealed record Success(BelrorelUserToken Token) : SignInResult;

    public sealed record Cancelled : SignInResult;

    public sealed record Failed(string Message) : SignInResult;
}
