using Microsoft.Win32;

namespace Kerosine.Services;

/// <summary>
/// Start Kerosine with Windows through the per-user Run key, which needs no
/// administrator rights.
/// </summary>
public static class Autostart
{
    /// <summary>
    /// This is the HKCU Run key. Entries under it start only for the current user.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Does nothing when the Run key cannot be opened. Disabling when no entry exists is not an
    /// error.
    /// </summary>
    public static void Set(bool enabled)
    {
        // Returns null rather than throwing when the key does not exist.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // Without the key there is nowhere to write, so both enabling and disabling are skipped
        // silently.
        if (key is null) return;
        // The path is quoted so that a path containing spaces still launches. --autostart lets the
        // app tell a login start apart from a manual one.
        if (enabled)
            key.SetValue("Kerosine", $"\"{Environment.ProcessPath}\" --autostart");
        else
            key.DeleteValue("Kerosine", false);
    }
}
