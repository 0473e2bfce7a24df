/*
 * Contract for pages that run work when their navigation region becomes current.
 */
namespace Belrorel.Pos.Client.Windows.Navigation;

/// <summary>
/// A page (or the host page's body) that does work when its region becomes current.
/// </summary>
public interface IActivatable
{
    void OnActivated();
}
