using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Kerosine.Core;

/// <summary>What <c>kerosine-core version</c> reports.</summary>
public sealed class CoreVersion
{
    public string SingBox { get; set; } = "";
    public string Core { get; set; } = "";
    public string Go { get; set; } = "";
}

/// <summary>
/// Runs kerosine-core's one-shot commands (import, fetch, version) as a child process: the
/// result is one JSON document on stdout; a failure prints a CoreError and exits non-zero.
/// </summary>
public sealed class CoreCli(string exePath)
{
    public Task<ImportResult> ImportAsync(string text) => Run<ImportResult>(text, "import");

    public Task<ImportResult> FetchAsync(string url, Dictionary<string, string>? headers) =>
        Run<ImportResult>(null, ["fetch", url, .. (headers ?? new()).SelectMany(h => new[] { "--header", $"{h.Key}: {h.Value}" })]);

    public Task<CoreVersion> VersionAsync() => Run<CoreVersion>(null, "version");

    private async Task<T> Run<T>(string? input, params string[] args)
    {
        if (!File.Exists(exePath)) throw new CoreException("core_missing", exePath);
        var utf8 = new UTF8Encoding(false);
        var psi = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        if (input != null) await p.StandardInput.WriteAsync(input);
        p.StandardInput.Close();
        var output = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode == 0) return JsonSerializer.Deserialize<T>(output, ControlClient.Json)!;
        CoreError? error = null;
        try { error = JsonSerializer.Deserialize<CoreError>(output, ControlClient.Json); } catch (JsonException) { }
        throw new CoreException(error ?? new CoreError { Kind = "generic", Message = $"kerosine-core exited with code {p.ExitCode}" });
    }
}
