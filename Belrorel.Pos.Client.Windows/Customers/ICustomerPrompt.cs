/*
 * Contract for asking who a sale is for, told whether a customer is already attached.
 */
namespace Belrorel.Pos.Client.Windows.Customers;

/// <summary>
/// The "Who is this sale for?" prompt.
/// </summary>
public interface ICustomerPrompt
{
    CustomerChoice Ask(bool hasCustomer);
}
