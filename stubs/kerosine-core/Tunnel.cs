// Stand-in for kerosine-core.exe (see Program.cs): the pipe server of `run`. It keeps the
// tunnel's state from the requests it gets; with no engine and no adapter, nothing is carried.
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Kerosine.Core;

namespace Kerosine.CoreStub;

internal sealed class Tunnel
{
    private string _state = "disconnected";
    private long _startedAt;

    /// <summary>Serves one call a connection until the parent process, if given, ends.</summary>
    public static async Task ServeAsync(int? parentPid)
    {
        using var stop = new CancellationTokenSource();
        if (parentPid is { } pid) _ = WatchAsync(pid, stop);
        var tunnel = new Tunnel();
        var utf8 = new UTF8Encoding(false);
        NamedPipeServerStream pipe;
        try { pipe = OperatingSystem.IsWindows() ? WindowsPipe() : new NamedPipeServerStream(ControlClient.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous); }
        catch (IOException e) { throw new CoreException("busy", e.Message); }
        // One instance serves every call, disconnected after each: closing it between calls would,
        // off Windows, reset a client already waiting on its socket.
        await using (pipe)
        {
            while (!stop.IsCancellationRequested)
            {
                try { await pipe.WaitForConnectionAsync(stop.Token); }
                catch (OperationCanceledException) { break; }
                try
                {
                    using var reader = new StreamReader(pipe, utf8, leaveOpen: true);
                    using var writer = new StreamWriter(pipe, utf8, leaveOpen: true);
                    var line = await reader.ReadLineAsync();
                    if (line == null) continue;
                    var request = JsonSerializer.Deserialize<ControlRequest>(line, ControlClient.Json)!;
                    await writer.WriteLineAsync(JsonSerializer.Serialize(tunnel.Handle(request), ControlClient.Json));
                    await writer.FlushAsync();
                    // On Windows a disconnect drops what the client has not read yet.
                    if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
                }
                catch (Exception e) when (e is IOException or JsonException) { AppLog.Add("bad call: " + e.Message); }
                finally { pipe.Disconnect(); }
            }
        }
    }

    /// <summary>
    /// Started elevated, the pipe's default owner would be Administrators, which the client's
    /// unelevated token only denies; signed-in users are let in explicitly.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static NamedPipeServerStream WindowsPipe()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(ControlClient.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private static async Task WatchAsync(int pid, CancellationTokenSource stop)
    {
        try { using var parent = Process.GetProcessById(pid); await parent.WaitForExitAsync(); }
        catch (ArgumentException) { /* already gone */ }
        stop.Cancel();
    }

    private ControlResponse Handle(ControlRequest r)
    {
        // The client polls status every second; logging those would bury everything else.
        if (r.Cmd is not ("status" or "logs"))
            AppLog.Add("asked: " + r.Cmd + (r.Enabled is { } on ? (on ? " on" : " off") : ""));
        switch (r.Cmd)
        {
            case "status":
                return new ControlResponse { Ok = true, Status = Status() };
            case "start":
                return Start(r.Request);
            case "stop":
                _state = "disconnected";
                return new ControlResponse { Ok = true, Status = Status() };
            case "logs":
                return new ControlResponse { Ok = true, Logs = AppLog.Snapshot().ToList() };
            case "clear_logs":
                AppLog.Clear();
                return new ControlResponse { Ok = true };
            case "set_auto_reconnect" or "network_changed":
                return new ControlResponse { Ok = true };
            default:
                return new ControlResponse { Error = new CoreError { Kind = "generic", Message = "unknown command " + r.Cmd } };
        }
    }

    private CoreStatus Status()
    {
        var running = _state == "connected";
        return new CoreStatus
        {
            State = _state,
            Stats = new CoreStats { Running = running, UptimeMs = running ? Environment.TickCount64 - _startedAt : 0 },
        };
    }

    private ControlResponse Start(StartRequest? request)
    {
        var server = request?.Outbound["server"]?.ToString();
        if (request == null || string.IsNullOrWhiteSpace(server))
            return new ControlResponse { Error = new CoreError { Kind = "config", Message = "the outbound has no server" } };

        var rules = request.SplitApps ?? new();
        var policy = new StringBuilder(request.Mode == "split"
            ? $"split: {rules.Count} application(s) through the VPN, everything else direct\n"
              + string.Concat(rules.Select(a => $"  {a.Match}: {a.Path}\n"))
              + $"DNS of all applications: {(request.SplitDnsViaProxy == true ? "through the VPN" : "direct")}\n"
            : "full: all traffic through the VPN\n");
        policy.Append($"server: {request.Outbound["type"]} {server}\n");
        policy.Append($"remote DNS: {request.RemoteDns}\n");
        policy.Append($"IPv6: {(request.Ipv6 ? "through the VPN" : "off")}\n");
        policy.Append($"local network: {(request.BypassLan ? "direct" : "through the VPN")}\n");
        policy.Append("(stand-in core: no engine and no adapter, so no traffic is carried)");
        var warnings = rules
            .Where(a => a.Match == "path" && !File.Exists(a.Path) || a.Match == "folder" && !Directory.Exists(a.Path))
            .Select(a => "not found on this machine: " + a.Path).ToList();

        _state = "connected";
        _startedAt = Environment.TickCount64;
        AppLog.Add($"started: {request.Mode} tunnel to {request.Outbound["type"]} server");
        return new ControlResponse { Ok = true, Policy = policy.ToString(), Warnings = warnings, Status = Status() };
    }
}
