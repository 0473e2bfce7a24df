/*
 * Code-behind for the cash payment view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class CashPaymentView
{
    public CashPaymentView()
    {
        InitializeComponent();
    }
}
