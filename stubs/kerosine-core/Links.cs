// Stand-in for kerosine-core.exe (see Program.cs): share links to profiles, for import and fetch.
using System.Text;
using System.Text.Json.Nodes;
using Kerosine.Core;

namespace Kerosine.CoreStub;

/// <summary>Parses share links, one a line, or a base64 body of them.</summary>
internal static class Links
{
    private static readonly Dictionary<string, string> Protocols = new()
    {
        ["vless"] = "vless", ["trojan"] = "trojan", ["hy2"] = "hysteria2", ["hysteria2"] = "hysteria2",
        ["tuic"] = "tuic", ["ss"] = "shadowsocks", ["vmess"] = "vmess",
    };

    public static ImportResult Parse(string text)
    {
        var body = text.Trim();
        var format = "links";
        if (!body.Contains("://") && Base64(body) is { } decoded && decoded.Contains("://"))
            (body, format) = (decoded, "base64");

        var result = new ImportResult { Format = format, Profiles = new(), Errors = new() };
        int links = 0, unsupported = 0;
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.Trim();
            var sep = line.IndexOf("://", StringComparison.Ordinal);
            if (sep <= 0) continue;
            links++;
            var scheme = line[..sep].ToLowerInvariant();
            if (!Protocols.TryGetValue(scheme, out var protocol))
            {
                unsupported++;
                result.Errors.Add(new ImportError { Message = $"unsupported scheme {scheme}://" });
                continue;
            }
            try
            {
                result.Profiles.Add(protocol switch
                {
                    "vmess" => Vmess(line[(sep + 3)..]),
                    "shadowsocks" => Shadowsocks(line[(sep + 3)..]),
                    _ => Standard(protocol, new Uri(line)),
                });
            }
            catch (Exception e) { result.Errors.Add(new ImportError { Message = $"{scheme}:// link: {e.Message}" }); }
        }
        if (result.Profiles.Count > 0) return result;
        var kind = links == 0 ? "import_empty" : links == unsupported ? "import_unsupported" : "import_invalid";
        throw new CoreException(kind, result.Errors.FirstOrDefault()?.Message ?? "no share link found");
    }

    /// <summary>credential@host:port?params#name, the query's parameters kept in the outbound.</summary>
    private static Profile Standard(string protocol, Uri uri)
    {
        var credential = Uri.UnescapeDataString(uri.UserInfo);
        if (credential == "") throw new FormatException("no credential");
        var outbound = new JsonObject();
        if (protocol == "tuic")
        {
            var colon = credential.IndexOf(':');
            if (colon <= 0) throw new FormatException("tuic needs uuid:password");
            outbound["uuid"] = credential[..colon];
            outbound["password"] = credential[(colon + 1)..];
        }
        else outbound[protocol == "vless" ? "uuid" : "password"] = credential;
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0) outbound[Uri.UnescapeDataString(pair[..eq])] = Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return Make(protocol, uri.Host.Trim('[', ']'), uri.Port, Uri.UnescapeDataString(uri.Fragment.TrimStart('#')), outbound);
    }

    /// <summary>Both forms: base64(method:password)@host:port, or base64 of all of it.</summary>
    private static Profile Shadowsocks(string rest)
    {
        var hash = rest.IndexOf('#');
        var name = hash >= 0 ? Uri.UnescapeDataString(rest[(hash + 1)..]) : "";
        rest = hash >= 0 ? rest[..hash] : rest;
        if (!rest.Contains('@')) rest = Base64(rest) ?? throw new FormatException("not base64");
        var at = rest.LastIndexOf('@');
        var user = Uri.UnescapeDataString(rest[..at]);
        if (!user.Contains(':')) user = Base64(user) ?? throw new FormatException("not base64");
        var colon = user.IndexOf(':');
        if (colon <= 0) throw new FormatException("needs method:password");
        var uri = new Uri("ss://" + rest[(at + 1)..]);
        var outbound = new JsonObject { ["method"] = user[..colon], ["password"] = user[(colon + 1)..] };
        return Make("shadowsocks", uri.Host.Trim('[', ']'), uri.Port, name, outbound);
    }

    /// <summary>base64 of a JSON object: add, port, id, ps, and transport fields kept as they are.</summary>
    private static Profile Vmess(string rest)
    {
        var json = JsonNode.Parse(Base64(rest) ?? throw new FormatException("not base64"))!.AsObject();
        var outbound = new JsonObject { ["uuid"] = json["id"]?.ToString() ?? throw new FormatException("no id") };
        foreach (var (key, value) in json)
            if (key is not ("v" or "ps" or "add" or "port" or "id")) outbound[key] = value?.DeepClone();
        return Make("vmess", json["add"]?.ToString() ?? "", int.Parse(json["port"]?.ToString() ?? ""),
            json["ps"]?.ToString() ?? "", outbound);
    }

    private static Profile Make(string protocol, string host, int port, string name, JsonObject outbound)
    {
        if (host == "" || port is <= 0 or > 65535) throw new FormatException("no server or port");
        outbound["type"] = protocol;
        outbound["server"] = host;
        outbound["server_port"] = port;
        return new Profile
        {
            Name = name != "" ? name : $"{host}:{port}",
            Protocol = protocol,
            Server = host,
            Port = port,
            Outbound = outbound,
        };
    }

    /// <summary>Standard or URL-safe base64, padding optional; null when it is not base64.</summary>
    private static string? Base64(string s)
    {
        s = string.Concat(s.Where(c => !char.IsWhiteSpace(c))).Replace('-', '+').Replace('_', '/');
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='))); }
        catch (FormatException) { return null; }
    }
}
