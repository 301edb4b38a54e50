using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kerosine.Core;

/// <summary>One line of JSON to the core: the command and its argument, if any.</summary>
public sealed class ControlRequest
{
    public string Cmd { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StartRequest? Request { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enabled { get; set; }
}

/// <summary>The core's answer to any command; each command fills the members it concerns.</summary>
public sealed class ControlResponse
{
    public bool Ok { get; set; }
    public CoreError? Error { get; set; }
    public CoreStatus? Status { get; set; }
    public string? Policy { get; set; }
    public List<string>? Warnings { get; set; }
    public long LatencyMs { get; set; }
    public List<string>? Logs { get; set; }
}

/// <summary>
/// Talks to the running kerosine-core over its named pipe (a Unix socket off Windows): one
/// connection per call, one JSON line each way.
/// </summary>
public sealed class ControlClient
{
    public const string PipeName = "kerosine-core";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly int _timeoutMs;

    private ControlClient(int timeoutMs) => _timeoutMs = timeoutMs;

    /// <summary>The time-out bounds reaching the core, not the work it does once reached.</summary>
    public static ControlClient NamedPipe(int timeoutMs) => new(timeoutMs);

    public async Task<bool> IsAvailableAsync()
    {
        try { return (await StatusAsync()).Status != null; }
        catch { return false; }
    }

    public Task<ControlResponse> StatusAsync() => Call(new() { Cmd = "status" });
    public Task<ControlResponse> StartAsync(StartRequest request) => Call(new() { Cmd = "start", Request = request });
    public Task<ControlResponse> StopAsync() => Call(new() { Cmd = "stop" });
    public Task<ControlResponse> SetAutoReconnectAsync(bool enabled) => Call(new() { Cmd = "set_auto_reconnect", Enabled = enabled });
    public Task<ControlResponse> NetworkChangedAsync() => Call(new() { Cmd = "network_changed" });
    public Task<ControlResponse> LogsAsync() => Call(new() { Cmd = "logs" });
    public Task<ControlResponse> ClearLogsAsync() => Call(new() { Cmd = "clear_logs" });

    private async Task<ControlResponse> Call(ControlRequest request)
    {
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        using (var cts = new CancellationTokenSource(_timeoutMs))
        {
            try { await pipe.ConnectAsync(cts.Token); }
            catch (OperationCanceledException) { throw new CoreException("service_unavailable", "kerosine-core did not answer"); }
        }
        var utf8 = new UTF8Encoding(false);
        using var writer = new StreamWriter(pipe, utf8, leaveOpen: true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, Json));
        await writer.FlushAsync();
        using var reader = new StreamReader(pipe, utf8, leaveOpen: true);
        var line = await reader.ReadLineAsync() ?? throw new CoreException("service_unavailable", "kerosine-core closed the connection");
        return JsonSerializer.Deserialize<ControlResponse>(line, Json)!;
    }
}
