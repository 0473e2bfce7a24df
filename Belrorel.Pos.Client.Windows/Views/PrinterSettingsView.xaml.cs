/*
 * Code-behind for the printer settings view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class PrinterSettingsView
{
    public PrinterSettingsView()
    {
        InitializeComponent();
    }
}
