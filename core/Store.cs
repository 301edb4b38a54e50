using System.Text.Json;

namespace Kerosine.Core;

/// <summary>
/// Settings as plain JSON and the vault through the protector, both in the data folder. Every
/// change is written at once, so a crash loses nothing the user already saw applied.
/// </summary>
public sealed class Store
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _settingsPath;
    private readonly string _vaultPath;
    private readonly ISecretProtector _protector;

    public AppSettings Settings { get; private set; }
    public Vault Vault { get; }

    public Store(string dataDir, ISecretProtector protector)
    {
        Directory.CreateDirectory(dataDir);
        _settingsPath = Path.Combine(dataDir, "settings.json");
        _vaultPath = Path.Combine(dataDir, "vault.bin");
        _protector = protector;
        Settings = Load<AppSettings>(_settingsPath, b => b) ?? new AppSettings();
        // A vault from another Windows account cannot be opened; the program starts empty
        // rather than not at all.
        Vault = Load<Vault>(_vaultPath, protector.Unprotect) ?? new Vault();
    }

    private static T? Load<T>(string path, Func<byte[], byte[]> open) where T : class
    {
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<T>(open(File.ReadAllBytes(path)), Json); }
        catch (Exception e)
        {
            AppLog.Add($"{Path.GetFileName(path)} could not be read: {e.GetType().Name}");
            return null;
        }
    }

    public Profile? SelectedProfile() => Vault.Profiles.FirstOrDefault(p => p.Id == Settings.SelectedProfileId);

    public void SaveSettings(Func<AppSettings, AppSettings> change)
    {
        Settings = change(Settings);
        File.WriteAllBytes(_settingsPath, JsonSerializer.SerializeToUtf8Bytes(Settings, Json));
    }

    public void SaveVault(Action<Vault> change)
    {
        change(Vault);
        File.WriteAllBytes(_vaultPath, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(Vault, Json)));
    }

    /// <summary>Adds parsed servers to a group (null = added by hand), updating those already there.</summary>
    public ImportReport Merge(ImportResult result, string? subscriptionId)
    {
        var report = new ImportReport { Format = result.Format, Errors = result.Errors ?? new() };
        SaveVault(v =>
        {
            foreach (var p in result.Profiles ?? new())
                if (Upsert(v, p, subscriptionId).Updated) report.Updated++; else report.Added++;
        });
        return report;
    }

    /// <summary>The subscription's servers become the fetched set; a server still in the feed keeps its Id.</summary>
    public void ApplySubscription(string id, ImportResult result)
    {
        SaveVault(v =>
        {
            var kept = (result.Profiles ?? new()).Select(p => Upsert(v, p, id).Stored.Id).ToHashSet();
            v.Profiles.RemoveAll(p => p.SubscriptionId == id && !kept.Contains(p.Id));
            var sub = v.Subscriptions.First(s => s.Id == id);
            sub.ProfileCount = kept.Count;
            sub.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            sub.LastError = null;
        });
    }

    /// <summary>The same server is the same Protocol, Server and Port within one group.</summary>
    private static (Profile Stored, bool Updated) Upsert(Vault v, Profile p, string? group)
    {
        var old = v.Profiles.FirstOrDefault(x => x.SubscriptionId == group && x.Protocol == p.Protocol
            && string.Equals(x.Server, p.Server, StringComparison.OrdinalIgnoreCase) && x.Port == p.Port);
        if (old != null)
        {
            old.Name = p.Name;
            old.Outbound = p.Outbound;
            return (old, true);
        }
        p.SubscriptionId = group;
        p.AddedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        v.Profiles.Add(p);
        return (p, false);
    }

    /// <summary>The host of a URL, used as a subscription's default name.</summary>
    public static string HostOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host != "" ? u.Host : url;
}
