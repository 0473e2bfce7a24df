/*
 * Code-behind for the cash event view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class CashEventView
{
    public CashEventView()
    {
        InitializeComponent();
    }
}
