/*
 * Every screen the till navigates to has its view: NavigationService only sets
 * MainViewModel.CurrentViewModel, so App.xaml must hold one implicit DataTemplate per screen view
 * model, naming a UserControl under Views/. WPF cannot load XAML here, so it is read as XML.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Belrorel.Pos.Client.Windows.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belrorel.Pos.Tests.Client;

public class ViewTemplateTests
{
    private static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    [Fact]
    public void EveryScreenViewModelHasItsDataTemplateInAppXaml()
    {
        string client = ClientFolder();
        XElement app = XDocument.Load(Path.Combine(client, "App.xaml")).Root!;
        // App.OnStartup shows MainWindow itself.
        Assert.Null(app.Attribute("StartupUri"));

        // DataType="{x:Type vm:SaleViewModel}" -> SaleViewModel, with the view inside the template.
        var templates = app.Descendants(Wpf + "DataTemplate").ToDictionary(
            t => t.Attribute("DataType")!.Value.Split(':')[^1].TrimEnd('}'),
            t => t.Elements().Single().Name.LocalName);

        // Screens are the view models other than the shell and the dialogs (which close themselves
        // through CloseRequested). Types deriving from WPF classes do not load on Linux.
        Type[] types;
        try { types = typeof(MainViewModel).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.OfType<Type>().ToArray(); }
        var screens = types
            .Where(t => t.Name.EndsWith("ViewModel") && t.IsSubclassOf(typeof(ObservableObject))
                && t != typeof(MainViewModel) && t.GetEvent("CloseRequested") is null)
            .Select(t => t.Name).Order().ToList();

        Assert.Equal(screens, templates.Keys.Order());
        foreach (string view in templates.Values)
        {
            string file = Path.Combine(client, "Views", view + ".xaml");
            Assert.True(File.Exists(file), file);
            Assert.Equal("UserControl", XDocument.Load(file).Root!.Name.LocalName);
        }
    }

    private static string ClientFolder([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "..", "Belrorel.Pos.Client.Windows"));
}
