using System.Text.Json.Nodes;

namespace Kerosine.Core;

/// <summary>What the core is asked to run: one server, and how traffic is routed around it.</summary>
public sealed class StartRequest
{
    public JsonObject Outbound { get; set; } = new();
    /// <summary>"full" or "split".</summary>
    public string Mode { get; set; } = "full";
    /// <summary>Split mode only: the applications that use the VPN.</summary>
    public List<AppRule>? SplitApps { get; set; }
    /// <summary>Split mode only: resolve every application's DNS through the VPN.</summary>
    public bool? SplitDnsViaProxy { get; set; }
    public string RemoteDns { get; set; } = "";
    public bool Ipv6 { get; set; }
    public bool BypassLan { get; set; }
}

/// <summary>The outcome of <see cref="RequestFactory.Build"/>.</summary>
public abstract record RequestResult
{
    public sealed record Ok(StartRequest Request, string Mode, int AppCount) : RequestResult;

    /// <summary>Split is on with no rule: nothing would use the VPN, so the user must choose.</summary>
    public sealed record SplitWithoutApps : RequestResult;
}

public static class RequestFactory
{
    public static RequestResult Build(Profile profile, AppSettings s)
    {
        var split = s.SplitEnabled;
        if (split && s.SplitApps.Count == 0) return new RequestResult.SplitWithoutApps();
        var request = new StartRequest
        {
            Outbound = profile.Outbound,
            Mode = split ? "split" : "full",
            SplitApps = split ? s.SplitApps.ToList() : null,
            SplitDnsViaProxy = split ? s.SplitDnsViaProxy : null,
            RemoteDns = s.RemoteDns,
            Ipv6 = s.Ipv6,
            BypassLan = s.BypassLan,
        };
        return new RequestResult.Ok(request, request.Mode, split ? s.SplitApps.Count : 0);
    }
}
