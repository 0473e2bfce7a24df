/*
 * Shows the modal customer picker over the main window and turns its outcome into a
 * CustomerChoice. Each prompt takes a new directory from the factory, and the picker view model is
 * told whether the sale already has a customer.
 */
using System.Windows;
using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Client.Windows.Views;
using Belrorel.Pos.Domain.Customers;

namespace Belrorel.Pos.Client.Windows.Customers;

/// <summary>What the cashier decided about the sale's customer.</summary>
public abstract record CustomerChoice
{
    public sealed record Select(Customer Customer) : CustomerChoice;

    /// <summary>"Take them off the ticket."</summary>
    public sealed record Remove : CustomerChoice;
}

/// <summary>
/// Opens the customer picker and returns the cashier's choice.
/// </summary>
public sealed class CustomerPrompt : ICustomerPrompt
{
    private readonly Func<CustomerDirectory> _directory;

    public CustomerPrompt(Func<CustomerDirectory> directory)
    {
        _directory = directory;
    }

    /// <returns>The cashier's choice, or <see langword="null"/> when the cashier cancelled.</returns>
    public CustomerChoice? Ask(bool hasCustomer)
    {
        var viewModel = new CustomerPickerViewModel(_directory(), hasCustomer);
        var window = new CustomerPickerWindow(viewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // Any dialog result other than true, including simply closing the window, counts as
        // cancelled.
        if (window.ShowDialog() != true)
        {
            return null;
        }
        // Removal takes priority over a selected customer; a confirmed dialog that has neither
        // still yields null.
        return viewModel.Removed ? new CustomerChoice.Remove() : viewModel.Result is { } customer
            ? new CustomerChoice.Select(customer)
            : null;
    }
}
