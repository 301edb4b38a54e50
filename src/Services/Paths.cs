namespace Kerosine.Services;

/// <summary>Where things live on disk.</summary>
public static class Paths
{
    /// <summary>
    /// The folder holding the app's binaries. It may not be writable, so user data goes to DataDir
    /// instead.
    /// </summary>
    public static string AppDir => AppContext.BaseDirectory;
    /// <summary>
    /// The core executable is expected to sit next to the app. When it is absent, the
    /// err_core_missing message applies.
    /// </summary>
    public static string CoreExe => Path.Combine(AppDir, "kerosine-core.exe");

    /// <summary>Per-user data folder under <c>SpecialFolder.ApplicationData</c>.</summary>
    public static string DataDir => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Kerosine");
}
