/*
 * Dialog shell for EntryViewModel that closes with the confirmed flag as its DialogResult.
 */
using System.Windows;
using Belrorel.Pos.Client.Windows.Sales;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class EntryWindow
{
    public EntryWindow(EntryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += confirmed => DialogResult = confirmed;
        Loaded += (_, _) =>
        {
            // When a code is requested it is entered first, so focus goes there; otherwise focus
            // goes straight to the amount.
            if (viewModel.AskCode)
            {
                CodeBox.Focus();
            }
            else
            {
                AmountBox.Focus();
            }
        };
    }
}
