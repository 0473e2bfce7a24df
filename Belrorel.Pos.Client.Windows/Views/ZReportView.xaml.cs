/*
 * Code-behind for the end-of-day report view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class ZReportView
{
    public ZReportView()
    {
        InitializeComponent();
    }
}
