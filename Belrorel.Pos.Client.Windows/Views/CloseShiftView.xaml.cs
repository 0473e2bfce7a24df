/*
 * Starts CloseShiftViewModel initialization each time one becomes the DataContext, and reports
 * failures through its ErrorMessage instead of letting them escape the async event handler.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class CloseShiftView
{
    public CloseShiftView()
    {
        InitializeComponent();
        DataContextChanged += async (_, _) =>
        {
            if (DataContext is ViewModels.CloseShiftViewModel vm)
            {
                try
                {
                    await vm.InitializeAsync();
                }
                catch (Exception ex)
                {
                    vm.ErrorMessage = ex.Message;
                }
            }
        };
    }
}
