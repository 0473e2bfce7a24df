/*
 * Drives single-window navigation by giving each root screen its own dependency-injection scope.
 * NavigateTo first resolves the view-model from a new scope, so a resolution failure leaves the
 * current screen and its scopes intact. It then swaps the root, sets the shell's CurrentViewModel,
 * disposes the old child and root scopes, and activates the new view-model. Child scopes made for
 * modal flows are tracked here. They are disposed when the root is replaced or when
 * NavigateToInstance returns to the root view-model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Belrorel.Pos.Client.Windows.ViewModels;

namespace Belrorel.Pos.Client.Windows.Navigation;

/// <summary>
/// Single-window navigation: the active view-model occupies the shell's content host.
/// </summary>
public sealed class NavigationService
{
    private readonly IServiceProvider _services;
    private readonly MainViewModel _shell;
    private readonly List<IServiceScope> _childScopes = [];
    private IServiceScope? _rootScope;
    private ObservableObject? _rootViewModel;

    public NavigationService(IServiceProvider services, MainViewModel shell)
    {
        _services = services;
        _shell = shell;
    }

    public TViewModel NavigateTo<TViewModel>()
        where TViewModel : ObservableObject
    {
        IServiceScope scope = _services.CreateScope();
        TViewModel viewModel;
        // If resolution throws, the new scope is disposed and the exception is rethrown before any
        // state changes.
        try
        {
            viewModel = scope.ServiceProvider.GetRequiredService<TViewModel>();
        }
        catch
        {
            scope.Dispose();
            throw;
        }

        // The old state is snapshotted before the swap, and the shell shows the new view-model
        // before the old scopes are disposed.
        IServiceScope? oldRoot = _rootScope;
        List<IServiceScope> oldChildren = [.. _childScopes];
        _childScopes.Clear();
        _rootScope = scope;
        _rootViewModel = viewModel;
        _shell.CurrentViewModel = viewModel;
        DisposeAll(oldChildren);
        oldRoot?.Dispose();
        (viewModel as IActivatable)?.OnActivated();
        return viewModel;
    }

    /// <summary>Switches to an already-created view-model without resolving a new root session.</summary>
    public void NavigateToInstance(ObservableObject viewModel)
    {
        _shell.CurrentViewModel = viewModel;
        // Only a return to the root instance closes the open child scopes. Switching to any other
        // instance leaves them alive.
        if (ReferenceEquals(viewModel, _rootViewModel))
        {
            List<IServiceScope> children = [.. _childScopes];
            _childScopes.Clear();
            DisposeAll(children);
        }

        (viewModel as IActivatable)?.OnActivated();
    }

    /// <summary>Creates a scope for a modal flow opened from the current root view.</summary>
    public IServiceScope CreateChildScope()
    {
        // The caller uses this scope, but this service keeps it and disposes it on the next root
        // navigation or the next return to the root instance.
        IServiceScope scope = _services.CreateScope();
        _childScopes.Add(scope);
        return scope;
    }

    private static void DisposeAll(IEnumerable<IServiceScope> scopes)
    {
        foreach (IServiceScope scope in scopes)
        {
            scope.Dispose();
        }
    }
}
