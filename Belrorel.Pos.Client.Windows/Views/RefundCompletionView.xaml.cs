/*
 * Code-behind for the refund completion view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class RefundCompletionView
{
    public RefundCompletionView()
    {
        InitializeComponent();
    }
}
