/*
 * Steps of the till's sign-in and activation flow, from start to PIN setup.
 */
namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>Steps of the till sign-in and activation flow.</summary>
public enum ActivationStep
{
    Start,
    SigningIn,
    Activating,
    PinSetup,
}
