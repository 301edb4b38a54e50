// Stand-in for kerosine-core.exe (see Program.cs): a subscription fetch over real HTTP.
using System.Net.Http;
using Kerosine.Core;

namespace Kerosine.CoreStub;

/// <summary><c>fetch url [--header "Name: value"]...</c>: GET the body and parse it as an import.</summary>
internal static class Fetch
{
    private const int MaxBody = 8 * 1024 * 1024;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    public static async Task<ImportResult> RunAsync(string[] args)
    {
        if (args.Length == 0 || !Uri.TryCreate(args[0], UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            throw new CoreException("subscription_url", "an http(s) URL is required");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        for (var i = 1; i + 1 < args.Length; i += 2)
        {
            var colon = args[i + 1].IndexOf(':');
            if (args[i] == "--header" && colon > 0)
                request.Headers.TryAddWithoutValidation(args[i + 1][..colon].Trim(), args[i + 1][(colon + 1)..].Trim());
        }

        string body;
        using var cts = new CancellationTokenSource(Timeout);
        using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode)
                throw new CoreException("subscription_http", $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
            if (response.Content.Headers.ContentLength > MaxBody) throw TooLarge();
            using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            var buffer = new byte[MaxBody + 1];
            int length = 0, read;
            while ((read = await stream.ReadAsync(buffer.AsMemory(length), cts.Token)) > 0)
                if ((length += read) > MaxBody) throw TooLarge();
            body = System.Text.Encoding.UTF8.GetString(buffer, 0, length);
        }
        catch (OperationCanceledException) { throw new CoreException("subscription_timeout", $"no answer in {Timeout.TotalSeconds} s"); }
        catch (HttpRequestException e)
        {
            throw new CoreException(e.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "subscription_dns",
                HttpRequestError.SecureConnectionError => "subscription_tls",
                _ => "subscription_connect",
            }, e.Message);
        }

        if (string.IsNullOrWhiteSpace(body)) throw new CoreException("subscription_empty", "the server sent an empty body");
        try { return Links.Parse(body); }
        catch (CoreException e) { throw new CoreException("subscription_parse", e.Message); }
    }

    private static CoreException TooLarge() => new("subscription_too_large", "the body is larger than 8 MiB");
}
