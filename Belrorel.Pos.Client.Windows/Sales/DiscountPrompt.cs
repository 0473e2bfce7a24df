/*
 * Shows a modal WPF discount dialog for the cart and returns the cashier's DiscountChoice, or null
 * when the dialog is dismissed.
 */
using System.Windows;
using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Client.Windows.Views;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// Production <see cref="IDiscountPrompt"/>. Lives in the Windows client because WPF has no
/// place in the contract or application layers.
/// </summary>
public sealed class DiscountPrompt : IDiscountPrompt
{
    public DiscountChoice? Ask(
        string title,
        Money appliesTo,
        bool hasDiscount)
    {
        var viewModel = new DiscountViewModel(title, appliesTo, hasDiscount);
        // Owner is null when no application or main window exists, so the dialog then opens
        // without an owner.
        var window = new DiscountWindow(viewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // ShowDialog returns a nullable bool, so both false and null map to null.
        return window.ShowDialog() == true ? viewModel.Result : null;
    }
}
