/*
 * Makes sure the elevated core process answers on its control pipe, launching it through a UAC
 * prompt when it does not, and can register it as a Windows service. EnsureAsync first checks the
 * client, then starts the core with its parent process id and polls until it responds or gives up.
 * Every elevated launch goes through RunElevated, which turns a declined prompt into a
 * CoreException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Kerosine.Core;

namespace Kerosine.Services;

/// <summary>Provisions and liveness of the elevated kerosine-core service.</summary>
public sealed class CoreHost
{
    public ControlClient Client { get; } = ControlClient.NamedPipe(1500);

    public Task<bool> IsAvailableAsync() => Client.IsAvailableAsync();

    /// <summary>Service registration exists.</summary>
    public static bool ServiceInstalled()
    {
        try
        {
            // Presence of the service's registry key under HKLM is the only check; it does not
            // tell whether the service is running.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\KerosineCore");
            return key != null;
        }
        catch { return false; }
    }

    /// <summary>Ensures kerosine-core is reachable, otherwise launches kerosine-core.exe elevated (UAC).</summary>
    public async Task EnsureAsync(CancellationToken ct = default)
    {
        if (await Client.IsAvailableAsync()) return;
        if (!File.Exists(Paths.CoreExe)) throw new CoreException("core_missing", Paths.CoreExe);

        // The launched process handle is released at once; readiness is judged only by the pipe
        // answering.
        RunElevated("run", "--parent-pid", Environment.ProcessId.ToString())?.Dispose();

        // Polls 40 times at 500 ms, about 20 seconds, before failing; cancelling ct ends the wait
        // with an exception from Task.Delay.
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(500, ct);
            if (await Client.IsAvailableAsync()) return;
        }
        throw new CoreException("service_unavailable", "kerosine-core did not start");
    }

    public static async Task InstallServiceAsync()
    {
        using var p = RunElevated("install-service");
        // With shell execute, Process.Start can return null, in which case no exit code is
        // checked.
        if (p != null)
        {
            await p.WaitForExitAsync();
            if (p.ExitCode != 0) throw new CoreException("permission", $"service installation failed (exit code {p.ExitCode})");
        }
    }

    private static Process? RunElevated(params string[] args)
    {
        var psi = new ProcessStartInfo(Paths.CoreExe)
        {
            UseShellExecute = true,   // a UAC prompt (verb=runas)
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            Arguments = string.Join(' ', args.Select(a => $"\"{a}\"")),
        };
        try
        {
            return Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new CoreException("uac_cancel", "the administrator prompt was cancelled");
        }
    }
}
