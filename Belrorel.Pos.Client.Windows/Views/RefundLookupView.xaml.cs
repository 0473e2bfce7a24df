/*
 * Code-behind for the refund lookup view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class RefundLookupView
{
    public RefundLookupView()
    {
        InitializeComponent();
    }
}
