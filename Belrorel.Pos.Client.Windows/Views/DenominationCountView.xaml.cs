/*
 * Code-behind for the denomination count view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class DenominationCountView
{
    public DenominationCountView()
    {
        InitializeComponent();
    }
}
