/*
 * Builds lists of applications that can be assigned to tunnel rules, either from Start menu
 * shortcuts or from running processes. Both scans key entries by executable path, ignoring case,
 * so each executable appears once. Each entry gets a 32-pixel icon from IconOf. Results are sorted
 * by display name under the current culture. Failures on a single shortcut or process are
 * swallowed so one bad item does not stop the scan.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Kerosine.Services;

/// <summary>Installed and running applications available for assignment to tunnel rules.</summary>
public static class AppDiscovery
{
    /// <summary>Launchers of installed applications (Start menu .lnk shortcuts).</summary>
    public static List<DiscoveredApp> Installed()
    {
        // Keyed by resolved target path, so several shortcuts to the same executable collapse into
        // the first one met.
        var found = new Dictionary<string, DiscoveredApp>(System.StringComparer.OrdinalIgnoreCase);
        var roots = new[]
        {
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu),
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu),
        };

        // The shell COM object is created by late binding to resolve shortcut targets; if the
        // ProgID is absent, shell stays null, every target becomes empty and fails the .exe check,
        // and the result is an empty list.
        System.Type? shellType = System.Type.GetTypeFromProgID("WScript.Shell");
        dynamic? shell = shellType != null ? System.Activator.CreateInstance(shellType) : null;

        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            // The common Start menu is scanned before the per-user one, so for duplicates the
            // common shortcut's name wins.
            foreach (var lnk in SafeEnumerate(root, "*.lnk"))
            {
                try
                {
                    string target = shell?.CreateShortcut(lnk).TargetPath ?? "";
                    // Only shortcuts pointing straight at an existing .exe are kept; shortcuts to
                    // documents, URLs or missing files are dropped.
                    if (!target.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (!File.Exists(target)) continue;

                    // The display name comes from the shortcut file name, not from the executable.
                    string name = Path.GetFileNameWithoutExtension(lnk);
                    // Skip uninstallers.
                    if (name.Contains("uninstall", System.StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("удал", System.StringComparison.OrdinalIgnoreCase)) continue;

                    if (!found.ContainsKey(target))
                        found[target] = new DiscoveredApp
                        {
                            Name = name,
                            ExePath = target,
                            RootFolder = Path.GetDirectoryName(target),
                            Icon = IconOf(target),
                        };
                }
                catch { /* broken shortcuts are not uncommon — just skip */ }
            }
        }

        return found.Values.OrderBy(a => a.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Applications currently running, one entry per executable.</summary>
    public static List<DiscoveredApp> Running()
    {
        var found = new Dictionary<string, DiscoveredApp>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (p.SessionId == 0) continue; // skip services
                // Reading MainModule can throw for processes this user cannot open; the catch
                // below turns that into a skip.
                var path = p.MainModule?.FileName;
                if (path == null || found.ContainsKey(path)) continue;
                // Executables under the Windows folder are treated as system components and left
                // out.
                if (path.StartsWith(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
                                    System.StringComparison.OrdinalIgnoreCase)) continue;

                // Falls back to the process name when the file has no description, e.g. an empty
                // FileDescription gives a name like the executable's base name.
                var desc = p.MainModule?.FileVersionInfo.FileDescription;
                found[path] = new DiscoveredApp
                {
                    Name = string.IsNullOrWhiteSpace(desc) ? p.ProcessName : desc,
                    ExePath = path,
                    RootFolder = Path.GetDirectoryName(path),
                    Icon = IconOf(path),
                };
            }
            catch { /* no access to a system process — expected */ }
            finally { p.Dispose(); }
        }
        return found.Values.OrderBy(a => a.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Recurses into subfolders and skips inaccessible ones; if the enumeration cannot be created,
    /// the caller gets an empty sequence instead of an exception.
    /// </summary>
    private static IEnumerable<string> SafeEnumerate(string root, string pattern)
    {
        try
        {
            return Directory.EnumerateFiles(root, pattern,
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
        }
        catch { return System.Array.Empty<string>(); }
    }

    /// <summary>
    /// Returns the executable's associated icon as a 32x32 WPF image, or null on any failure.
    /// </summary>
    public static ImageSource? IconOf(string path)
    {
        try
        {
            // The GDI icon is disposed when the method returns, after its pixels have been copied
            // into the bitmap source.
            using var ico = Icon.ExtractAssociatedIcon(path);
            if (ico == null) return null;
            var src = Imaging.CreateBitmapSourceFromHIcon(
                ico.Handle, System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromWidthAndHeight(32, 32));
            // Freezing makes the image read-only so it can be used from threads other than the one
            // that created it.
            src.Freeze();
            return src;
        }
        catch { return null; }
    }
}
