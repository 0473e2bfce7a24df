/*
 * Runs a terminal's first-run activation as a small state machine over Step. The sign-in command
 * gets an account token, and activation is then tried with that token and an optional owner PIN.
 * Each activation result leads to PIN entry, to the start screen with an error or message, to a
 * retry, or on to the login screen. The token and PIN are kept in fields between steps and cleared
 * when the flow succeeds or fails for good. Commands check Step or IsBusy first, so a repeated
 * command during a running step does nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Navigation;
using Window = System.Windows.Window;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>The first‑run activation flow: account sign-in → owner PIN → activate.</summary>
public partial class ActivationViewModel : ObservableObject
{
    public const int MinPinLength = 4;
    public const int MaxPinLength = 6;

    private readonly IBelrorelSignIn _signIn;
    private readonly TerminalActivationService _activation;
    private readonly NavigationService _navigation;
    /// <summary>
    /// The internal constructor lets the time source be supplied, and every token validity check
    /// reads it; the public constructor uses UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private BelrorelUserToken? _userToken;
    /// <summary>
    /// Stays null until the owner submits a PIN, so the first activation call sends none and the
    /// result decides whether one is needed.
    /// </summary>
    private string? _ownerPin;

    public ActivationViewModel(IBelrorelSignIn signIn, TerminalActivationService activation, TerminalSession terminal, NavigationService navigation)
        : this(signIn, activation, terminal, navigation, () => DateTimeOffset.UtcNow)
    {
    }

    internal ActivationViewModel(IBelrorelSignIn signIn, TerminalActivationService activation, TerminalSession terminal, NavigationService navigation, Func<DateTimeOffset> clock)
    {
        _signIn = signIn;
        _activation = activation;
        _navigation = navigation;
        _clock = clock;
        // This sets the backing field, not the property, so no change notification is raised
        // during construction.
        _message = terminal.ConsumeNotice();
    }

    /// <summary>
    /// Changing Step raises notifications for all the derived flags below, so the bound view
    /// switches panels from this one value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsStart), nameof(IsSigningIn), nameof(IsActivating), nameof(IsPinSetup))]
    private ActivationStep _step = ActivationStep.Start;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _canRetry;

    /// <summary>True while a sign-in/activation step is running, so the clerk can't kick off a second one.</summary>
    public bool IsBusy => Step is ActivationStep.SigningIn or ActivationStep.Activating;
    public bool IsStart => Step == ActivationStep.Start;
    public bool IsSigningIn => Step == ActivationStep.SigningIn;
    public bool IsActivating => Step == ActivationStep.Activating;
    public bool IsPinSetup => Step == ActivationStep.PinSetup;

    [RelayCommand]
    private async Task SignInAsync()
    {
        if (IsBusy) return;

        Step = ActivationStep.SigningIn;
        ErrorMessage = null;
        Message = null;
        CanRetry = false;

        // No token is passed; the only way to cancel here is CancelSignIn, which calls
        // _signIn.Cancel().
        var result = await _signIn.SignInAsync(CancellationToken.None);
        BringToFront();

        switch (result)
        {
            case SignInResult.Success success:
                _userToken = success.Token;
                // Activation follows at once with the new token and any PIN already kept from an
                // earlier submission.
                await ActivateAsync();
                break;
            case SignInResult.Cancelled:
                BackToStart(message: "Sign-in was cancelled.");
                break;
            case SignInResult.Failed failed:
                BackToStart(error: failed.Message);
                break;
        }
    }

    [RelayCommand]
    private void CancelSignIn() => _signIn.Cancel();

    [ObservableProperty]
    private string _pin = string.Empty;

    [ObservableProperty]
    private string _confirmPin = string.Empty;

    [ObservableProperty] private string? _pinError;

    partial void OnPinChanged(string value) => PinError = null;

    partial void OnConfirmPinChanged(string value) => PinError = null;

    [RelayCommand]
    private async Task SubmitOwnerPinAsync()
    {
        if (Step != ActivationStep.PinSetup) return;

        // Length is checked before digits and before matching: "123" reports the length rule even
        // if the confirmation differs, "12a4" fails the digit rule, and "1234" with "1243" reports
        // a mismatch.
        var error = Pin.Length is < MinPinLength or > MaxPinLength || !Pin.All(char.IsAsciiDigit)
            ? $"The PIN must be {MinPinLength}–{MaxPinLength} digits."
            : Pin != ConfirmPin ? "The PINs don't match."
            : null;
        if (error is not null)
        {
            PinError = error;
            return;
        }

        _ownerPin = Pin;
        // An expired token is dropped but the PIN is kept, so after the fresh sign-in activation
        // resends it.
        if (_userToken is { } token && token.IsValid(_clock()))
        {
            await ActivateAsync();
        }
        else
        {
            _userToken = null;
            Step = ActivationStep.Start;
            await SignInAsync();
        }
    }

    [RelayCommand]
    private void CancelPinSetup()
    {
        ForgetCredentials();
        BackToStart();
    }

    [RelayCommand]
    private async Task RetryAsync()
    {
        if (IsBusy) return;
        // After an Unavailable result the stored token is reused while still valid; otherwise the
        // owner signs in again.
        if (_userToken is { } token && token.IsValid(_clock()))
            await ActivateAsync();
        else
        {
            _userToken = null;
            await SignInAsync();
        }
    }

    private async Task ActivateAsync()
    {
        // Without a token activation cannot be tried, so the flow returns to the start screen.
        if (_userToken is not { } token)
        {
            BackToStart();
            return;
        }

        Step = ActivationStep.Activating;
        ErrorMessage = null;
        PinError = null;
        CanRetry = false;

        ActivationResult result;
        try
        {
            result = await _activation.ActivateAsync(token.AccessToken, _ownerPin, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Any exception from the service ends the flow and clears both the token and the PIN.
            ForgetCredentials();
            BackToStart(error: $"Activation failed: {ex.Message}");
            return;
        }

        switch (result)
        {
            case ActivationResult.Success:
                ForgetCredentials();
                _navigation.NavigateTo<LoginViewModel>();
                break;
            // The token is kept here, so a PIN submitted while it is still valid goes straight
            // back to activation.
            case ActivationResult.OwnerPinRequired:
                Pin = string.Empty;
                ConfirmPin = string.Empty;
                Step = ActivationStep.PinSetup;
                PinError = null;
                break;
            // Only the rejected PIN is dropped; the message from the result is shown on the PIN
            // step.
            case ActivationResult.WeakPin weak:
                _ownerPin = null;
                Pin = string.Empty;
                ConfirmPin = string.Empty;
                Step = ActivationStep.PinSetup;
                PinError = weak.Message;
                break;
            case ActivationResult.SubscriptionRequired subscription:
                ForgetCredentials();
                BackToStart(error: $"{subscription.Detail}\nA Belrorel Business plan is required to use DalteVex.");
                break;
            case ActivationResult.NotAuthorized denied:
                ForgetCredentials();
                BackToStart(error: denied.Message);
                break;
            // The PIN is kept here, so the next sign-in resends it without asking again.
            case ActivationResult.SignInExpired:
                _userToken = null;
                BackToStart(error: "Your Belrorel sign-in expired. Sign in again to activate this terminal.");
                break;
            // Unlike the other failures, this keeps the token and the PIN, leaves the PIN fields
            // alone and turns on CanRetry.
            case ActivationResult.Unavailable unavailable:
                Step = ActivationStep.Start;
                ErrorMessage = unavailable.Message;
                CanRetry = true;
                break;
            case ActivationResult.Failure failure:
                ForgetCredentials();
                BackToStart(error: failure.Message);
                break;
        }
    }

    /// <summary>Drops the account token and the owner PIN once they're no longer needed.</summary>
    private void ForgetCredentials()
    {
        _userToken = null;
        _ownerPin = null;
    }

    /// <summary>
    /// Resets only what the screen shows; the stored token and PIN stay, so callers pair it with
    /// ForgetCredentials when those must go.
    /// </summary>
    private void BackToStart(string? error = null, string? message = null)
    {
        Step = ActivationStep.Start;
        ErrorMessage = error;
        Message = message;
        CanRetry = false;
        Pin = string.Empty;
        ConfirmPin = string.Empty;
        PinError = null;
    }

    private static void BringToFront()
    {
        // Does nothing when there is no application or main window; a minimized window is restored
        // before it is activated.
        if (System.Windows.Application.Current?.MainWindow is not Window window) return;
        if (window.WindowState == System.Windows.WindowState.Minimized) window.WindowState = System.Windows.WindowState.Normal;
        window.Activate();
    }
}
