/*
 * Code-behind for the open shift view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class OpenShiftView
{
    public OpenShiftView()
    {
        InitializeComponent();
    }
}
