/*
 * Dialog shell for DiscountViewModel. The CloseRequested value becomes DialogResult and closes it,
 * and focus starts in the value box.
 */
using System.Windows;
using Belrorel.Pos.Client.Windows.ViewModels;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class DiscountWindow
{
    public DiscountWindow(DiscountViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += applied => DialogResult = applied;
        Loaded += (_, _) => ValueBox.Focus();
    }
}
