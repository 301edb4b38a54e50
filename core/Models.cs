using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Kerosine.Core;

/// <summary>User settings, kept as plain JSON. The defaults are the first-run choice.</summary>
public sealed class AppSettings
{
    public string? SelectedProfileId { get; set; }
    public bool SplitEnabled { get; set; }
    public bool SplitDnsViaProxy { get; set; } = true;
    public List<AppRule> SplitApps { get; set; } = new();
    public string RemoteDns { get; set; } = "https://1.1.1.1/dns-query";
    public bool Ipv6 { get; set; }
    public bool BypassLan { get; set; } = true;
    public bool AutoReconnect { get; set; } = true;
    public bool AutoConnect { get; set; }
    public bool StartWithWindows { get; set; }
    public bool AutoUpdateSubscriptions { get; set; } = true;
    public bool SendHwid { get; set; }
    /// <summary>"" follows the system, "en" or "ru" forces the language.</summary>
    public string Language { get; set; } = "";
}

/// <summary>One split-tunneling rule. Match is "path" (exact file), "folder" (all under it) or "name" (file name).</summary>
public sealed class AppRule
{
    public string Path { get; set; } = "";
    public string Match { get; set; } = "path";
}

/// <summary>One server. Outbound is the core's own config for it, opaque to the client.</summary>
public sealed class Profile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string Server { get; set; } = "";
    public int Port { get; set; }
    public JsonObject Outbound { get; set; } = new();
    /// <summary>Null for a server added by hand.</summary>
    public string? SubscriptionId { get; set; }
    /// <summary>Unix milliseconds.</summary>
    public long AddedAt { get; set; }

    [JsonIgnore]
    public string Summary => $"{Protocol} · {Server}:{Port}";
}

public sealed class Subscription
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = "";
    public string Name { get; set; } = "";
    public string? LastError { get; set; }
    public int ProfileCount { get; set; }
    /// <summary>0 turns auto-update off for this subscription.</summary>
    public int AutoUpdateHours { get; set; } = 12;
    /// <summary>Unix milliseconds, 0 = never.</summary>
    public long UpdatedAt { get; set; }
}

/// <summary>What only the protector may write: server credentials and subscription URLs with their tokens.</summary>
public sealed class Vault
{
    public List<Profile> Profiles { get; set; } = new();
    public List<Subscription> Subscriptions { get; set; } = new();
}

/// <summary>Encrypts the vault at rest (DPAPI on Windows).</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}

/// <summary>What the core parsed from a paste, a file or a subscription body.</summary>
public sealed class ImportResult
{
    public string Format { get; set; } = "";
    public List<Profile>? Profiles { get; set; }
    public List<ImportError>? Errors { get; set; }
}

public sealed class ImportError
{
    public string Message { get; set; } = "";
}

/// <summary>What a merge did to the vault.</summary>
public sealed class ImportReport
{
    public string Format { get; set; } = "";
    public int Added { get; set; }
    public int Updated { get; set; }
    public List<ImportError> Errors { get; set; } = new();
}
