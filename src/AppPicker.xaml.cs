using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Kerosine.Core;
using Kerosine.Services;

namespace Kerosine;

/// <summary>Picks installed or running applications for split-tunneling rules.</summary>
public partial class AppPicker : Window
{
    private List<DiscoveredApp> _apps = new();

    public AppPicker(bool running)
    {
        InitializeComponent();
        Title = Loc.T(running ? "add_running" : "add_installed");
        // Shortcuts, processes and icons take a while; the window stays responsive meanwhile.
        Loaded += async (_, _) =>
        {
            _apps = await Task.Run(() => running ? AppDiscovery.Running() : AppDiscovery.Installed());
            List.ItemsSource = _apps;
            View.Filter = a => ((DiscoveredApp)a).Name.Contains(SearchBox.Text, StringComparison.CurrentCultureIgnoreCase);
        };
    }

    private ICollectionView View => CollectionViewSource.GetDefaultView(_apps);

    /// <summary>A "path" rule for each chosen executable.</summary>
    public IEnumerable<AppRule> Chosen => _apps.Where(a => a.Selected).Select(a => new AppRule { Path = a.ExePath, Match = "path" });

    private void Search_Changed(object sender, RoutedEventArgs e) => View.Refresh();

    /// <summary>Selects what the search shows.</summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (DiscoveredApp a in View) a.Selected = true;
        View.Refresh();
    }

    private void Add_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
