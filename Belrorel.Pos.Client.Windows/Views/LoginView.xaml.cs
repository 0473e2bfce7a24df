/*
 * Code-behind for the login view; it only loads markup.
 */
using System.Windows;

namespace Belrorel.Pos.Client.Windows.Views;

public partial class LoginView
{
    public LoginView()
    {
        InitializeComponent();
    }
}
