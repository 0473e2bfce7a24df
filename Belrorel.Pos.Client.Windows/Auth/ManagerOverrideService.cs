/*
 * Turns a manager-approval request into a modal prompt. A new view model is built from the
 * factory, given the refund or reason context, and shown in a window owned by the main window. The
 * approving employee id comes back only when the dialog closes with a true result.
 */
using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Client.Windows.Views;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using System;
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Auth;

/// <summary>
/// <see cref="IManagerApproval"/> over the manager-override prompt. Each request opens a fresh
/// prompt, so a second over-cap action asks again.
/// </summary>
public sealed class ManagerOverrideService : IManagerApproval
{
    private readonly Func<ManagerOverrideViewModel> _viewModelFactory;

    public ManagerOverrideService(Func<ManagerOverrideViewModel> viewModelFactory)
    {
        _viewModelFactory = viewModelFactory;
    }

    public EmployeeId? RequestApproval(Money refundTotal, long limitMinorUnits) =>
        ShowDialog(vm => vm.SetContext(refundTotal, limitMinorUnits));

    public EmployeeId? RequestApproval(string reasonText) => ShowDialog(vm => vm.SetContext(reasonText));

    private EmployeeId? ShowDialog(Action<ManagerOverrideViewModel> configure)
    {
        var viewModel = _viewModelFactory();
        configure(viewModel);
        var window = new ManagerOverrideWindow(viewModel) { Owner = System.Windows.Application.Current?.MainWindow };
        // Cancel, close or a null dialog result all yield null, which callers receive as no
        // approval.
        return window.ShowDialog() == true ? viewModel.ApprovedByEmployeeId : null;
    }
}
