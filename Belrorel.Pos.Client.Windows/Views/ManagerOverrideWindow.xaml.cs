/*
 * Dialog shell for ManagerOverrideViewModel, where the approval result raised through
 * CloseRequested becomes DialogResult and closes the window.
 */
using System.Windows;
using Belrorel.Pos.Client.Windows.ViewModels;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class ManagerOverrideWindow
{
    public ManagerOverrideWindow(ManagerOverrideViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += approved => DialogResult = approved;
    }
}
