/*
 * Keeps keyboard focus in the sale screen's search box so scanned or typed input always reaches
 * it. Focus is restored on load, each time the view becomes visible again, and after every tile
 * click.
 */
using System.Windows;
using System.Windows.Threading;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class SaleView
{
    public SaleView()
    {
        InitializeComponent();

        // A tile press fulfils its command but leaves keyboard focus on the
        // button, so the next scan would land nowhere - hand focus straight back.
        Loaded += (_, _) => FocusSearch();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                FocusSearch();
            }
        };
    }

    private void OnTileClick(object sender, RoutedEventArgs e)
    {
        FocusSearch();
    }

    private void FocusSearch()
    {
        // Queued at Input priority rather than called directly, so it runs after the click or
        // visibility change has finished handling focus.
        Dispatcher.BeginInvoke(new Func<bool>(() => SearchBox.Focus()), DispatcherPriority.Input);
    }
}
