/*
 * Puts a notification-area icon with a menu to open the window, toggle the connection through the
 * view model, or exit. The owner calls Update to refresh the tooltip and toggle label from view
 * model text. Notify shows a balloon, and Dispose hides and releases the icon.
 */
using System;
using System.Windows;
using System.Windows.Forms;

namespace Kerosine.Services;

/// <summary>System tray indicator: connection status and control without the window.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Window _window;
    private readonly MainViewModel _vm;
    private readonly ToolStripMenuItem _toggle;

    public TrayIcon(Window window, MainViewModel vm, Action exit)
    {
        _window = window;
        _vm = vm;

        // The icon comes from the embedded kerosine.ico resource; if its stream is null, the
        // generic application icon is used instead.
        _icon = new NotifyIcon
        {
            Icon = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/kerosine.ico"))?.Stream is { } s
                ? new System.Drawing.Icon(s) : System.Drawing.SystemIcons.Application,
            Text = "Kerosine",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip(),
        };

        var open = new ToolStripMenuItem(Loc.T("tray_open"), null, (_, _) => Open());
        // Its label starts as the connect text and is replaced by the view model's button text on
        // each Update.
        _toggle = new ToolStripMenuItem(Loc.T("connect"), null, async (_, _) => await _vm.ToggleAsync());
        var exitItem = new ToolStripMenuItem(Loc.T("tray_exit"), null, (_, _) => exit());

        _icon.ContextMenuStrip.Items.Add(open);
        _icon.ContextMenuStrip.Items.Add(_toggle);
        _icon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        _icon.ContextMenuStrip.Items.Add(exitItem);
        _icon.DoubleClick += (_, _) => Open();
    }

    /// <summary>
    /// Brings the window back from hidden or minimized and gives it focus, in that order, so
    /// activation applies to a visible window.
    /// </summary>
    public void Open()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>Sync the tray tooltip and toggle item with the view model state.</summary>
    public void Update()
    {
        var tip = $"Kerosine — {_vm.StateText}";
        // The tooltip is cut to at most 63 characters, e.g. a 70-character status keeps only its
        // first 63.
        _icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        _toggle.Text = _vm.ButtonText;
    }

    /// <summary>
    /// The balloon timeout is 3000 ms.
    /// </summary>
    public void Notify(string text) => _icon.ShowBalloonTip(3000, "Kerosine", text, ToolTipIcon.Info);

    public void Dispose()
    {
        // Hiding before disposing takes the icon out of the notification area at once rather than
        // leaving it until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
