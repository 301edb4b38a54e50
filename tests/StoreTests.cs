using System.Text.Json.Nodes;
using Kerosine.Core;

namespace Kerosine.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>Stands in for DPAPI: a reversible scramble, or a refusal like another account's blob.</summary>
    private sealed class XorProtector(bool refuse = false) : ISecretProtector
    {
        public byte[] Protect(byte[] data) => data.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] data) =>
            refuse ? throw new System.Security.Cryptography.CryptographicException() : Protect(data);
    }

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "kerosine-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, true);

    private static Profile P(string server, string name = "srv") => new()
    {
        Name = name, Protocol = "vless", Server = server, Port = 443,
        Outbound = new JsonObject { ["server"] = server, ["uuid"] = "credential-1234" },
    };

    private static ImportResult Parsed(params Profile[] p) => new() { Format = "links", Profiles = p.ToList() };

    [Fact]
    public void Merge_adds_new_servers_and_updates_known_ones_in_place_per_group()
    {
        var store = new Store(_dir, new XorProtector());
        var first = store.Merge(Parsed(P("a.example"), P("b.example")), null);
        Assert.Equal((2, 0), (first.Added, first.Updated));
        var id = store.Vault.Profiles[0].Id;

        var again = store.Merge(new ImportResult { Profiles = [P("A.example", "renamed")], Errors = [new() { Message = "bad" }] }, null);
        Assert.Equal((0, 1), (again.Added, again.Updated));
        Assert.Single(again.Errors);
        Assert.Equal("renamed", store.Vault.Profiles.Single(p => p.Id == id).Name);

        var sub = store.Merge(Parsed(P("a.example")), "sub1");
        Assert.Equal(1, sub.Added);
        Assert.Equal(3, store.Vault.Profiles.Count);
    }

    [Fact]
    public void ApplySubscription_keeps_ids_of_servers_still_in_the_feed_and_drops_the_rest()
    {
        var store = new Store(_dir, new XorProtector());
        var sub = new Subscription { Url = "https://sub.example/t", LastError = "failed" };
        store.SaveVault(v => v.Subscriptions.Add(sub));
        store.ApplySubscription(sub.Id, Parsed(P("a.example"), P("b.example")));
        var selected = store.Vault.Profiles.First(p => p.Server == "a.example");
        store.SaveSettings(s => { s.SelectedProfileId = selected.Id; return s; });

        store.ApplySubscription(sub.Id, Parsed(P("a.example", "new name"), P("c.example")));

        Assert.Equal("new name", store.SelectedProfile()?.Name);
        Assert.Equal(["a.example", "c.example"], store.Vault.Profiles.Select(p => p.Server).Order());
        Assert.All(store.Vault.Profiles, p => Assert.Equal(sub.Id, p.SubscriptionId));
        Assert.Equal(2, sub.ProfileCount);
        Assert.True(sub.UpdatedAt > 0);
        Assert.Null(sub.LastError);
    }

    [Fact]
    public void Settings_and_vault_are_read_back_and_the_vault_is_written_only_through_the_protector()
    {
        var store = new Store(_dir, new XorProtector());
        store.Merge(Parsed(P("a.example")), null);
        store.SaveSettings(s => { s.RemoteDns = "tls://9.9.9.9"; s.SplitApps.Add(new AppRule { Path = "app.exe", Match = "name" }); return s; });

        var again = new Store(_dir, new XorProtector());
        Assert.Equal("tls://9.9.9.9", again.Settings.RemoteDns);
        Assert.Equal("name", again.Settings.SplitApps.Single().Match);
        Assert.Equal("credential-1234", (string?)again.Vault.Profiles.Single().Outbound["uuid"]);
        foreach (var file in Directory.GetFiles(_dir))
            Assert.DoesNotContain("credential-1234", File.ReadAllText(file));
    }

    [Fact]
    public void A_vault_the_protector_refuses_leaves_an_empty_vault_and_the_settings()
    {
        var store = new Store(_dir, new XorProtector());
        store.Merge(Parsed(P("a.example")), null);
        store.SaveSettings(s => { s.Ipv6 = true; return s; });

        var other = new Store(_dir, new XorProtector(refuse: true));
        Assert.Empty(other.Vault.Profiles);
        Assert.True(other.Settings.Ipv6);
    }
}
