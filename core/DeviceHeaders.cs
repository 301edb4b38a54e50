namespace Kerosine.Core;

/// <summary>The headers a subscription server reads a device from.</summary>
public static class DeviceHeaders
{
    /// <summary>Empty values are left out rather than sent blank.</summary>
    public static Dictionary<string, string> Build(string hwid, string os, string osVersion, string model) =>
        new (string Name, string Value)[] { ("x-hwid", hwid), ("x-device-os", os), ("x-ver-os", osVersion), ("x-device-model", model) }
            .Where(h => !string.IsNullOrWhiteSpace(h.Value))
            .ToDictionary(h => h.Name, h => h.Value);
}
