/*
 * Dialog shell for VariantPickerViewModel, where the chosen flag raised through CloseRequested
 * becomes DialogResult and closes the window.
 */
using System.Windows;
using Belrorel.Pos.Client.Windows.ViewModels;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class VariantPickerWindow
{
    public VariantPickerWindow(VariantPickerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += chosen => DialogResult = chosen;
    }
}
