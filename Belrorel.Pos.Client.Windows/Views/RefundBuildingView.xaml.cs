/*
 * Code-behind for the refund building view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class RefundBuildingView
{
    public RefundBuildingView()
    {
        InitializeComponent();
    }
}
