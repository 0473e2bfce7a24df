/*
 * Code-behind for the receipt delivery view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class ReceiptDeliveryView
{
    public ReceiptDeliveryView()
    {
        InitializeComponent();
    }
}
