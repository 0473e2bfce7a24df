/*
 * Code-behind for the card payment view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class CardPaymentView
{
    public CardPaymentView()
    {
        InitializeComponent();
    }
}
