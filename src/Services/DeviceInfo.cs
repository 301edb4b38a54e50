using System.Collections.Generic;
using Microsoft.Win32;
using Kerosine.Core;

namespace Kerosine.Services;

/// <summary>
/// What the device identifies itself as to a subscription server. Kerosine has
/// no servers of its own: <see cref="Hwid"/> is meant to be paired with a link
/// the user already trusts, and is sent only there.
/// </summary>
public static class DeviceInfo
{
    /// <summary>
    /// Caches the first read of MachineGuid for the whole process. An empty result from a failed
    /// read is also cached and is not retried.
    /// </summary>
    private static string? _hwid;

    /// <summary>
    /// Stable across reboots, unlike a hostname + MAC: renaming the PC or
    /// swapping an adapter would otherwise bind the user to a new device.
    /// MachineGuid is what Windows itself uses to identify the machine.
    /// </summary>
    public static string Hwid =>
        _hwid ??= ReadMachine(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");

    /// <summary>
    /// Only major.minor.build, for example "10.0.22631". The revision number is left out.
    /// </summary>
    public static string OsVersion
    {
        get
        {
            // Environment.OSVersion reports the real build only when the app manifest declares
            // support for that Windows version.
            var v = System.Environment.OSVersion.Version;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>The manufacturer already prefixes the model on many boards,
    /// so the two are not simply concatenated.</summary>
    public static string Model
    {
        // The registry is read on every access, with no caching.
        get
        {
            // Either value can be "" when it is missing or unreadable.
            var vendor = ReadMachine(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer");
            var product = ReadMachine(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
            // If vendor is "", StartsWith is always true, so the product is returned alone. If
            // both values are empty, the result is "".
            return product.StartsWith(vendor, System.StringComparison.OrdinalIgnoreCase)
                ? product
                : (vendor + " " + product).Trim();
        }
    }

    /// <summary>
    /// Builds fresh headers on each call. Hwid is cached, but Model and OsVersion are read again
    /// each time.
    /// </summary>
    public static Dictionary<string, string> Headers() =>
        DeviceHeaders.Build(Hwid, "Windows", OsVersion, Model);

    /// <summary>
    /// Returns "" on any failure, such as a missing key, a non-string value or denied access, so
    /// device lookups never throw.
    /// </summary>
    private static string ReadMachine(string key, string name)
    {
        try
        {
            // Forces the 64-bit view so that a 32-bit process still finds MachineGuid, which lives
            // only in the 64-bit hive.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var sub = hklm.OpenSubKey(key);
            return (sub?.GetValue(name) as string)?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
