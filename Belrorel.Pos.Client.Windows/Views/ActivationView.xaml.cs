/*
 * Keeps the two PIN PasswordBoxes and the ActivationViewModel in step in both directions. Typing
 * copies each box's Password into Pin or ConfirmPin. When the view model empties a PIN, the
 * matching box is cleared, and entering PIN setup moves focus to the first box. The
 * property-change subscription follows the DataContext, so it moves to whichever view model is
 * current.
 */
using System.Windows;
using System.Windows.Threading;
using Belrorel.Pos.Client.Windows.ViewModels;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class ActivationView
{
    // PasswordBox stores PIN digits inside itself rather than in the view
    // model, so they are pushed back into the view model from here.
    private ActivationViewModel? _viewModel;

    public ActivationView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhook the previous view model first so a replaced one can no longer clear boxes or move
        // focus here.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // A DataContext that is not an ActivationViewModel leaves this null, which makes every
        // handler below do nothing.
        _viewModel = e.NewValue as ActivationViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    /// <summary>
    /// Runs on every keystroke, so the view model always holds the box's full current text.
    /// </summary>
    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.Pin = PinInput.Password;
        }
    }

    private void OnConfirmPinChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.ConfirmPin = ConfirmPinInput.Password;
        }
    }

    /// <summary>
    /// Handles view-model changes that a PasswordBox cannot pick up through binding.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        switch (e.PropertyName)
        {
            // Reacts only when the view model has emptied the value, and skips Clear when the box
            // is already empty.
            case nameof(ActivationViewModel.Pin) when _viewModel.Pin.Length == 0 && PinInput.Password.Length > 0:
                PinInput.Clear();
                break;
            case nameof(ActivationViewModel.ConfirmPin) when _viewModel.ConfirmPin.Length == 0 && ConfirmPinInput.Password.Length > 0:
                ConfirmPinInput.Clear();
                break;
            case nameof(ActivationViewModel.IsPinSetup) when _viewModel.IsPinSetup:
                // Deferred to Input priority so it runs after pending layout, when the PIN box can
                // take focus.
                Dispatcher.BeginInvoke(new Func<bool>(() => PinInput.Focus()), DispatcherPriority.Input);
                break;
        }
    }
}
