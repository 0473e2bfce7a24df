/*
 * Hosts the application shell and binds it to the injected MainViewModel, which supplies all
 * displayed content.
 */
using Belrorel.Pos.Client.Windows.ViewModels;

namespace Belrorel.Pos.Client.Windows;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
