/*
 * Backs the customer picker dialog. Every change to the search text runs a directory search whose
 * customers refill Results as CustomerRow entries, and a version number makes sure only the newest
 * search's results are shown. From the list, staff can choose a row, register a new customer,
 * remove the current customer or cancel. StartAdding prefills the registration fields from the
 * search text. Choose, AddAsync and Remove first set Result or Removed for the caller to read,
 * then raise CloseRequested with true, while Cancel raises it with false.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Belrorel.Pos.Client.Windows.Customers;
using Belrorel.Pos.Domain.Customers;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// One selectable customer. <see cref="CustomerDirectory"/> returns plain
/// domain records, so the row carries its own display text.
/// </summary>
public sealed record CustomerRow(Customer Customer)
{
    public string Name => Customer.DisplayName;

    /// <summary>Company, phone and email, leaving out those that are empty.</summary>
    public string Details =>
        string.Join(" · ", new[] { Customer.CompanyName, Customer.Phone, Customer.Email }
            .Where(v => !string.IsNullOrEmpty(v)));
}

/// <summary>
/// Presentation state for the customer picker: find an existing customer, or
/// register a new one. Holds no WPF types; the code-behind wires
/// <see cref="CloseRequested"/> to the dialog result.
/// </summary>
public partial class CustomerPickerViewModel : ObservableObject
{
    private readonly CustomerDirectory _directory;

    /// <summary>
    /// Incremented at the start of every search. A search whose number no longer matches this field
    /// once its await completes is stale.
    /// </summary>
    private int _searchVersion;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private CustomerRow? _selected;

    [ObservableProperty] private bool _isAdding;
    [ObservableProperty] private string _firstName = string.Empty;
    [ObservableProperty] private string _lastName = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string? _errorMessage;

    public ObservableCollection<CustomerRow> Results { get; } = [];

    public CustomerPickerViewModel(CustomerDirectory directory, bool hasCustomer)
    {
        _directory = directory;
        HasCustomer = hasCustomer;
    }

    /// <summary>When false, the panel shows no Remove action.</summary>
    public bool HasCustomer { get; }

    /// <summary>The chosen or created customer; null unless the picker closed on one.</summary>
    public Customer? Result { get; private set; }

    /// <summary>True when the <see cref="RemoveCommand"/> closed the picker.</summary>
    public bool Removed { get; private set; }

    /// <summary>Raised with true to confirm, false to cancel.</summary>
    public event Action<bool>? CloseRequested;

    public Task LoadAsync() => SearchAsync();

    private async Task SearchAsync()
    {
        // For example, typing "an" and then "ann" starts searches 1 and 2; if search 1 finishes
        // after search 2, 1 != 2 and its older results are discarded.
        var version = ++_searchVersion;
        var customers = await _directory.SearchAsync(SearchText);

        // A newer keystroke started another search; drop this one.
        if (version != _searchVersion)
        {
            return;
        }

        // Clearing before refilling keeps only the latest search's customers, and an empty result
        // leaves the list empty.
        Results.Clear();
        foreach (var customer in customers)
        {
            Results.Add(new CustomerRow(customer));
        }
    }

    /// <summary>
    /// Runs on every change to SearchText and discards the task, so searches can overlap and the
    /// version check decides whose results land.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync();

    /// <summary>Chooses the double-clicked row, or the selected one.</summary>
    [RelayCommand]
    private void Choose(CustomerRow? row)
    {
        // A row passed as the command parameter takes priority over Selected; with neither,
        // nothing happens and the picker stays open.
        if ((row ?? Selected) is not { } target)
        {
            return;
        }

        Result = target.Customer;
        CloseRequested?.Invoke(true);
    }

    /// <summary>
    /// Opens the registration form with the search text placed where it most
    /// plausibly belongs: a number as the phone, an address as the email, a
    /// name split into first and last.
    /// </summary>
    [RelayCommand]
    private void StartAdding()
    {
        IsAdding = true;
        ErrorMessage = null;

        // The '@' test runs first, so any term containing '@' becomes the email. "+1 (555) 0100"
        // uses only digits and the allowed symbols, so it becomes the phone. "Ann Lee Smith"
        // becomes first name "Ann" and last name "Lee Smith". Fields the term does not fill keep
        // whatever values they already had.
        var term = SearchText.Trim();
        if (term.Contains('@'))
        {
            Email = term;
        }
        else if (term.Length > 0 && term.All(ch => char.IsDigit(ch) || " +-().".Contains(ch)))
        {
            Phone = term;
        }
        else if (term.Length > 0)
        {
            // The term is trimmed and non-empty here, so parts[0] always exists. The count of 2
            // keeps everything after the first space together as the last name.
            var parts = term.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            FirstName = parts[0];
            LastName = parts.Length > 1 ? parts[1] : string.Empty;
        }
    }

    /// <summary>Saves the registration form and makes the new customer chosen.</summary>
    [RelayCommand]
    private async Task AddAsync()
    {
        ErrorMessage = null;

        // CreateAsync gives back either a customer or a failure text. With no customer, the text
        // is shown and the form stays open so staff can correct it.
        var (customer, failure) = await _directory.CreateAsync(
            FirstName, LastName, Phone, Email);

        if (customer is null)
        {
            ErrorMessage = failure;
            return;
        }

        Result = customer;
        CloseRequested?.Invoke(true);
    }

    /// <summary>Marks the customer for removal from the sale and closes the picker.</summary>
    [RelayCommand]
    private void Remove()
    {
        // Result stays null on this path, so the caller must check Removed to tell a removal apart
        // from a cancel.
        Removed = true;
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
