/*
 * Dialog shell for CustomerPickerViewModel. The value raised by CloseRequested becomes
 * DialogResult, which closes the dialog. Customer loading starts once the window is shown, with
 * focus already in the search box.
 */
using System.Windows;
using System.Windows.Input;
using Belrorel.Pos.Client.Windows.ViewModels;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class CustomerPickerWindow
{
    private readonly CustomerPickerViewModel _viewModel;

    public CustomerPickerWindow(CustomerPickerViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.CloseRequested += chosen => DialogResult = chosen;
        Loaded += async (_, _) =>
        {
            SearchBox.Focus();
            await viewModel.LoadAsync();
        };
    }

    /// <summary>
    /// Double-clicking a result runs the same Choose command as the dialog's button.
    /// </summary>
    private void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        _viewModel.ChooseCommand.Execute(null);
    }
}
