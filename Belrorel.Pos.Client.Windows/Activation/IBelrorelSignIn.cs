/*
 * Contract for the hosted sign-in done before activation; Cancel abandons any attempt still in
 * flight.
 */
namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>
/// The hosted sign-in the terminal uses before it can be activated.
/// </summary>
public interface IBelrorelSignIn
{
    Task<SignInResult> SignInAsync(CancellationToken cancellationToken);

    /// <summary>Abandon an in-flight sign-in, if any.</summary>
    void Cancel();
}
