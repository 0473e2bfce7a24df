/*
 * Contract for getting a manager to approve a privileged action; a null result means approval was
 * not given.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Auth;

/// <summary>
/// Ask for a manager's approval of a privileged action the cashier cannot perform themselves.
/// Returns the approving manager's id, or null if cancelled / failed.
/// </summary>
public interface IManagerApproval
{
    EmployeeId? RequestApproval(string reasonText);
}
