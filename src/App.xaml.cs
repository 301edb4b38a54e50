using System.Windows;
using Kerosine.Core;
using Kerosine.Services;

namespace Kerosine;

/// <summary>The start: store, language, view model, window and tray, joined once.</summary>
public partial class App : Application
{
    private MainViewModel? _vm;
    private TrayIcon? _tray;
    private bool _exiting;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing the window may only hide it to the tray, so only Quit (the tray's Exit) ends the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var store = new Store(Paths.DataDir, new DpapiProtector());
        // Before any text is read: XAML resolves its strings once, when the window loads.
        Loc.Init(store.Settings.Language);
        var vm = _vm = new MainViewModel(store);
        var window = new MainWindow(vm);
        var tray = _tray = new TrayIcon(window, vm, Quit);
        vm.Tray = tray.Update;
        window.Closing += (_, args) =>
        {
            if (_exiting) return;
            args.Cancel = true;
            if (vm.IsActive) { window.Hide(); tray.Notify(Loc.T("tray_running")); }
            else Quit();
        };
        // A login start (Autostart writes --autostart) stays in the tray.
        if (!e.Args.Contains("--autostart")) window.Show();
        await vm.InitAsync();
        if (vm.Settings.AutoConnect) await vm.ConnectAsync();
    }

    private async void Quit()
    {
        if (_exiting) return;
        _exiting = true;
        await _vm!.ShutdownAsync();
        _tray!.Dispose();
        Shutdown();
    }
}
