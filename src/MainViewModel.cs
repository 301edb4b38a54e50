/*
 * A WPF view model that drives a tunnel core through two channels: `_host` for status, start,
 * stop, logs and reconnect settings, and `_cli` for parsing imports, fetching subscriptions and
 * reading versions. A one-second timer polls status into `ApplyStatus`, which maps the core's
 * state string to `Phase` and fills the traffic fields. `ConnectAsync` and `DisconnectAsync` raise
 * the shared `_connecting` flag so polled status cannot overwrite the phase they are driving.
 * Profiles, subscriptions and settings live in the `Store`, and `RefreshLists` rebuilds the bound
 * collections after each change. Split rules are edited in a draft that only `SaveSplitAsync`
 * writes back, and routing changes on a live tunnel are applied by disconnecting and reconnecting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Kerosine.Core;
using Kerosine.Services;

namespace Kerosine;

public sealed class MainViewModel : Observable
{
    private readonly Store _store;
    private readonly CoreCli _cli = new(Paths.CoreExe);
    private readonly CoreHost _host = new();
    private readonly System.Windows.Threading.DispatcherTimer _poll;

    public MainViewModel(Store store)
    {
        _store = store;
        // The poll timer is created stopped. `InitAsync` starts it when the core is reachable, and
        // otherwise `ConnectAsync` starts it once `EnsureAsync` has brought the core up.
        _poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _poll.Tick += async (_, _) => await PollAsync();
        // Ticks every 30 minutes, but each tick only refreshes subscriptions whose own interval
        // has elapsed. `InitAsync` and `SaveSettingsAsync` start or stop it to follow the
        // AutoUpdateSubscriptions setting.
        _subTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _subTimer.Tick += async (_, _) => await AutoUpdateSubscriptionsAsync();

        // This event is raised off the UI thread, so the handler is marshalled to the dispatcher
        // before it reads `IsActive` or touches `_host`. Failures of the notification are ignored.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) =>
            Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                if (IsActive) { try { await _host.Client.NetworkChangedAsync(); } catch { } }
            });

        // The command is disabled while `Busy`. The `Busy` setter calls
        // `InvalidateRequerySuggested` so bound buttons re-evaluate this predicate.
        ToggleCommand = new Command(async _ => await ToggleAsync(), _ => !Busy);
        // Any parameter that is not a string falls back to the home page.
        Navigate = new Command(p => Page = p as string ?? "home");

        RefreshLists();
        // The draft starts as a copy of the saved split rules, and each rule gets an icon where
        // one can be read.
        SplitDraft = new ObservableCollection<RuleItem>(
            store.Settings.SplitApps.Select(r => new RuleItem { Rule = r, Icon = IconFor(r) }));
        SplitDraftEnabled = store.Settings.SplitEnabled;
    }

    public ICommand ToggleCommand { get; }
    public ICommand Navigate { get; }
    public AppSettings Settings => _store.Settings;

    private string _page = "home";
    public string Page
    {
        get => _page;
        set
        {
            // Side effects run only when the value actually changes, so selecting the current page
            // again does not reload logs or recheck the service. Both calls are fire-and-forget.
            if (Set(ref _page, value))
            {
                if (value == "logs") _ = RefreshLogsAsync();
                if (value == "settings") _ = CheckServiceAsync();
            }
        }
    }

    private string? _message;
    public string? Message { get => _message; set => Set(ref _message, value); }

    private System.Windows.Threading.DispatcherTimer? _msgTimer;
    /// <summary>
    /// Each call stops and replaces the previous timer. A new message therefore gets its full six
    /// seconds, and an older timer cannot clear it early.
    /// </summary>
    public void Toast(string text)
    {
        Message = text;
        _msgTimer?.Stop();
        _msgTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _msgTimer.Tick += (_, _) => { Message = null; _msgTimer?.Stop(); };
        _msgTimer.Start();
    }

    private bool _busy;
    public bool Busy { get => _busy; set { Set(ref _busy, value); CommandManager.InvalidateRequerySuggested(); } }

    /// <summary>
    /// A `CoreException` becomes the localized text for its `Kind`, plus its message on a second
    /// line when that message is not blank. Any other exception shows its raw message.
    /// </summary>
    private static string Describe(Exception e) => e switch
    {
        CoreException ce => Loc.Error(ce.Kind) + (string.IsNullOrWhiteSpace(ce.Message) ? "" : "\n" + ce.Message),
        _ => e.Message,
    };

    /// <summary>
    /// Wraps user-triggered operations. It logs the redacted message, shows a toast and never
    /// rethrows. Nested `Work` calls clear `Busy` in the inner finally before the outer action
    /// finishes.
    /// </summary>
    private async Task Work(Func<Task> action)
    {
        Busy = true;
        try { await action(); }
        catch (Exception ex) { AppLog.Add("operation failed: " + Redactor.Redact(ex.Message)); Toast(Describe(ex)); }
        finally { Busy = false; }
    }

    private Phase _phase = Phase.Disconnected;
    private bool _applying;
    public Phase Phase
    {
        get => _phase;
        set
        {
            if (Set(ref _phase, value))
            {
                Raise(nameof(StateText)); Raise(nameof(StateBrush)); Raise(nameof(IsActive));
                Raise(nameof(ButtonText)); Raise(nameof(ModeText));
            }
        }
    }

    /// <summary>
    /// Reconnecting counts as active, so the button still offers Disconnect while the core
    /// recovers.
    /// </summary>
    public bool IsActive => Phase is Phase.Connected or Phase.Reconnecting;
    /// <summary>
    /// `Applying` takes precedence. Otherwise the key is built from the phase name, e.g.
    /// `Phase.Reconnecting` gives "state_reconnecting".
    /// </summary>
    public string StateText => Applying ? Loc.T("applying") : Loc.T("state_" + Phase.ToString().ToLowerInvariant());

    /// <summary>
    /// Any phase not listed here, such as Connecting, Reconnecting or Disconnecting, gets the
    /// warning brush.
    /// </summary>
    public Brush StateBrush => Phase switch
    {
        Phase.Connected => (Brush)Application.Current.Resources["LimeBrush"],
        Phase.Error => (Brush)Application.Current.Resources["ErrorBrush"],
        Phase.Disconnected or Phase.Loading => (Brush)Application.Current.Resources["MutedBrush"],
        _ => (Brush)Application.Current.Resources["WarningBrush"],
    };

    public string ButtonText => IsActive ? Loc.T("disconnect") : Loc.T("connect");

    public bool Applying { get => _applying; set { Set(ref _applying, value); Raise(nameof(StateText)); } }

    private string? _errorText;
    public string? ErrorText { get => _errorText; set => Set(ref _errorText, value); }

    private string? _policy;
    public string? Policy { get => _policy; set { Set(ref _policy, value); Raise(nameof(PolicyText)); } }
    public string PolicyText => IsActive && Policy != null ? Policy : Loc.T("policy_none");

    private string? _warnings;
    public string? Warnings { get => _warnings; set => Set(ref _warnings, value); }

    public string ModeText
    {
        get
        {
            // While active, the text describes the mode and rule count recorded at connect time
            // rather than the current settings. When inactive it uses the saved settings with a
            // suffix. Example: inactive, split on, 3 apps gives the split text for 3 followed by "
            // · " and the inactive text.
            var mode = IsActive ? _appliedMode : (Settings.SplitEnabled ? "split" : "full");
            var count = IsActive ? _appliedCount : Settings.SplitApps.Count;
            var text = mode == "split" ? Loc.F("mode_split", count) : Loc.T("mode_full");
            return IsActive ? text : text + " · " + Loc.T("mode_inactive");
        }
    }

    private string? _appliedMode;
    private int _appliedCount;

    /// <summary>
    /// "—" is the placeholder shown whenever no live stats are available.
    /// </summary>
    private string _down = "—", _up = "—", _duration = "—", _latency = "—";
    private string _received = "—", _sent = "—", _direct = "—";
    public string Down { get => _down; set => Set(ref _down, value); }
    public string Up { get => _up; set => Set(ref _up, value); }
    public string Duration { get => _duration; set => Set(ref _duration, value); }
    public string Latency { get => _latency; set => Set(ref _latency, value); }
    public string Received { get => _received; set => Set(ref _received, value); }
    public string Sent { get => _sent; set => Set(ref _sent, value); }
    public string Direct { get => _direct; set => Set(ref _direct, value); }
    private readonly SpeedMeter _meter = new();

    public async Task InitAsync()
    {
        // Until a tunnel is started, the applied mode is assumed to match the saved settings.
        // Subscriptions get one immediate auto-update pass, which itself checks the setting,
        // whether or not the timer is started.
        var available = await _host.IsAvailableAsync();
        // A tunnel already up at start was started with the saved routing settings.
        _appliedMode = Settings.SplitEnabled ? "split" : "full";
        _appliedCount = Settings.SplitApps.Count;
        Phase = Phase.Disconnected;
        if (available) { await PollAsync(); _poll.Start(); }
        if (Settings.AutoUpdateSubscriptions) _subTimer.Start();
        _ = AutoUpdateSubscriptionsAsync();
        await CheckServiceAsync();
    }

    private bool _connecting;

    private void ApplyStatus(CoreStatus st)
    {
        // While set, every status, polled or synthetic, is dropped here.
        if (_connecting) return; // the connect operation owns the state
        // Any unknown or missing state string maps to Disconnected.
        var phase = st.State switch
        {
            "connecting" => Phase.Connecting,
            "connected" => Phase.Connected,
            "reconnecting" => Phase.Reconnecting,
            "disconnecting" => Phase.Disconnecting,
            "error" => Phase.Error,
            _ => Phase.Disconnected,
        };
        // An Error status without an error object keeps whatever `ErrorText` is already shown,
        // because the last branch only clears it outside Error.
        if (phase == Phase.Error && st.Error != null)
            ErrorText = Loc.Error(st.Error.Kind) + "\n" + st.Error.Message;
        else if (phase == Phase.Reconnecting)
        {
            // Keep the last cause visible while the core tries to recover.
            ErrorText = Loc.T("reconnecting_hint") + (st.Error != null ? "\n" + st.Error.Message : "");
        }
        else if (phase != Phase.Error) ErrorText = null;
        Phase = phase;

        var s = st.Stats;
        if (IsActive && s.Running)
        {
            // Samples the cumulative proxy byte counters against a monotonic tick count. When the
            // meter returns no rate, the speeds show "—".
            var rate = _meter.Sample(s.ProxyUpload, s.ProxyDownload, Environment.TickCount64);
            Down = rate is { } r ? Format.Speed(r.Down) : "—";
            Up = rate is { } r2 ? Format.Speed(r2.Up) : "—";
            Duration = Format.Duration(s.UptimeMs);
            // A latency of zero or below is shown as "—".
            Latency = st.LatencyMs > 0 ? st.LatencyMs + " ms" : "—";
            Received = Format.Bytes(s.ProxyDownload);
            Sent = Format.Bytes(s.ProxyUpload);
            Direct = Format.Bytes(s.DirectDownload + s.DirectUpload);
        }
        else
        {
            // Resetting keeps the next session from computing a rate against stale counters.
            _meter.Reset();
            Down = Up = Duration = Latency = Received = Sent = Direct = "—";
        }

        Raise(nameof(PolicyText));
        // The tray callback runs after every applied status so its state follows the phase.
        Tray?.Invoke();
    }

    public Action? Tray { get; set; }

    private async Task PollAsync()
    {
        try
        {
            var resp = await _host.Client.StatusAsync();
            // A response without a status changes nothing.
            if (resp.Status is { } st) ApplyStatus(st);
        }
        catch
        {
            // The core died (reboot, kill). Without this the button keeps
            // saying "Disconnect" over a tunnel that no longer exists.
            if (!_connecting && Phase != Phase.Error) ApplyStatus(new CoreStatus());
        }
    }

    public async Task ToggleAsync()
    {
        // Connecting, Disconnecting and any other phase ignore the toggle.
        if (IsActive) await DisconnectAsync();
        else if (Phase is Phase.Disconnected or Phase.Error) await ConnectAsync();
    }

    public async Task ConnectAsync()
    {
        var profile = _store.SelectedProfile();
        if (profile == null)
        {
            // Clears `Applying` here because an early return skips the finally block below.
            Applying = false;
            Toast(Loc.T("err_no_profile"));
            Page = "servers";
            return;
        }

        // When split mode is on with no apps, the dialog decides the outcome. Yes saves split as
        // off and rebuilds a full-tunnel request. No opens the split page. Cancel just stops.
        var built = RequestFactory.Build(profile, Settings);
        if (built is RequestResult.SplitWithoutApps)
        {
            var r = MessageBox.Show(Loc.T("split_empty_q"), "Kerosine",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (r == MessageBoxResult.Yes)
            {
                _store.SaveSettings(s => { s.SplitEnabled = false; return s; });
                SplitDraftEnabled = false;
                built = RequestFactory.Build(profile, Settings);
            }
            else
            {
                Applying = false;
                if (r == MessageBoxResult.No) Page = "split";
                return;
            }
        }
        var ok = (RequestResult.Ok)built;

        // `_connecting` is set before the phase changes, so a poll landing during the awaits below
        // cannot replace Connecting with the core's own state.
        _connecting = true;
        Busy = true;
        ErrorText = null;
        Phase = Phase.Connecting;
        try
        {
            await _host.EnsureAsync();
            _poll.Start();
            await _host.Client.SetAutoReconnectAsync(Settings.AutoReconnect);
            AppLog.Add($"connecting: {profile.Protocol} server, {ok.Mode} tunnel, {ok.AppCount} rule(s)");
            var resp = await _host.Client.StartAsync(ok.Request);
            // A failed response is turned into a `CoreException` so the catch formats it through
            // `Describe`. A missing error becomes a default `CoreError`.
            if (!resp.Ok) throw new CoreException(resp.Error ?? new CoreError());
            // The applied mode and count are recorded only after a successful start, and
            // `ModeText` reads them while active.
            _appliedMode = ok.Mode;
            _appliedCount = ok.AppCount;
            Policy = resp.Policy;
            Warnings = resp.Warnings is { Count: > 0 } ? string.Join("\n", resp.Warnings) : null;
            AppLog.Add($"connected, verified through the server in {resp.LatencyMs} ms");
            // Cleared before `Phase` is set so later polls are applied again. The finally clears
            // it once more to cover the error path.
            _connecting = false;
            Phase = Phase.Connected;
            Raise(nameof(ModeText));
        }
        catch (Exception ex)
        {
            _connecting = false;
            AppLog.Add("connect failed: " + Redactor.Redact(ex.Message));
            ErrorText = Describe(ex);
            Phase = Phase.Error;
        }
        finally
        {
            _connecting = false;
            Busy = false;
            Applying = false;
        }
    }

    public async Task DisconnectAsync()
    {
        Busy = true;
        // Reuses the `_connecting` flag to hold off polling while the stop is in flight.
        _connecting = true;
        Phase = Phase.Disconnecting;
        try
        {
            var resp = await _host.Client.StopAsync();
            if (!resp.Ok) throw new CoreException(resp.Error ?? new CoreError());
            AppLog.Add("disconnected");
            Phase = Phase.Disconnected;
            ErrorText = null;
        }
        catch (Exception ex)
        {
            ErrorText = Describe(ex);
            Phase = Phase.Error;
        }
        finally
        {
            _connecting = false;
            Busy = false;
            // Runs after _connecting is cleared, so the blank status is actually applied. It
            // resets the stats to "—", clears the meter and updates the tray. A failed stop
            // keeps its Error phase and ErrorText: an error status without a cause leaves both.
            ApplyStatus(new CoreStatus { State = Phase == Phase.Error ? "error" : "disconnected" });
        }
    }

    private async Task ApplyRoutingAsync()
    {
        // Does nothing unless a tunnel is up, so routing edits made while disconnected just wait
        // for the next connect.
        if (!IsActive) return;
        Applying = true;
        // Disconnect then connect. The routing change only takes effect on a fresh start. If the
        // connect fails, the tunnel stays down in Error. ConnectAsync clears Applying on every
        // way out: its early returns and its finally block.
        await DisconnectAsync();
        await ConnectAsync();
    }

    // --- servers -----------------------------------------------------------

    public ObservableCollection<ProfileItem> Profiles { get; } = new();
    public ObservableCollection<SubscriptionItem> Subscriptions { get; } = new();

    public bool HasProfiles => Profiles.Count > 0;
    public string SelectedName => _store.SelectedProfile()?.Name ?? Loc.T("no_server");
    public string SelectedSummary => _store.SelectedProfile()?.Summary ?? "";

    public void RefreshLists()
    {
        Profiles.Clear();
        var selected = _store.SelectedProfile()?.Id;
        // Manual profiles have no subscription id and sort under "", ahead of subscription groups.
        // Within a group they are ordered by `AddedAt`.
        foreach (var p in _store.Vault.Profiles.OrderBy(p => p.SubscriptionId ?? "").ThenBy(p => p.AddedAt))
        {
            // A subscription id that no longer matches any subscription gets an empty group name.
            var group = p.SubscriptionId != null
                ? _store.Vault.Subscriptions.FirstOrDefault(s => s.Id == p.SubscriptionId)?.Name ?? ""
                : Loc.T("manual");
            Profiles.Add(new ProfileItem { Profile = p, Group = group, Selected = p.Id == selected });
        }
        Subscriptions.Clear();
        foreach (var s in _store.Vault.Subscriptions)
            Subscriptions.Add(new SubscriptionItem { Sub = s });
        Raise(nameof(HasProfiles)); Raise(nameof(SelectedName)); Raise(nameof(SelectedSummary));
    }

    public async Task SelectAsync(ProfileItem item)
    {
        // Computed before saving, because after the save the ids always match.
        var changed = _store.Settings.SelectedProfileId != item.Profile.Id;
        _store.SaveSettings(s => { s.SelectedProfileId = item.Profile.Id; return s; });
        RefreshLists();
        // Only a real change of server restarts a live tunnel.
        if (changed && IsActive) await ApplyRoutingAsync();
    }

    public void DeleteProfile(ProfileItem item)
    {
        _store.SaveVault(v => v.Profiles.RemoveAll(p => p.Id == item.Profile.Id));
        RefreshLists();
    }

    public void RenameProfile(ProfileItem item, string name)
    {
        _store.SaveVault(v =>
        {
            var p = v.Profiles.FirstOrDefault(x => x.Id == item.Profile.Id);
            if (p != null) p.Name = name;
        });
        RefreshLists();
    }

    // --- import ------------------------------------------------------------

    public Task ImportTextAsync(string text) => Work(async () =>
    {
        if (string.IsNullOrWhiteSpace(text)) { Toast(Loc.T("clipboard_empty")); return; }
        var trimmed = text.Trim();
        // A single-line http or https text is taken as a subscription URL. Anything else,
        // including several URLs on separate lines, goes to the core's parser and is merged as
        // manual profiles.
        if ((trimmed.StartsWith("https://") || trimmed.StartsWith("http://")) &&
            !trimmed.Contains('\n'))
        {
            await AddSubscriptionCore(trimmed, null);
            return;
        }
        var parsed = await _cli.ImportAsync(trimmed);
        var report = _store.Merge(parsed, null);
        AppLog.Add($"imported {report.Format}: {report.Added} new, {report.Updated} updated, {report.Errors.Count} rejected");
        Toast(Loc.F("imported", report.Added, report.Updated) +
              (report.Errors.Count > 0 ? "\n" + Loc.F("rejected", report.Errors.Count, report.Errors[0].Message) : ""));
        RefreshLists();
    });

    public Task ImportFileAsync(string path) => Work(async () =>
    {
        var info = new FileInfo(path);
        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. Errors such as a missing file surface
        // through `Work`'s toast.
        if (info.Length > 8 * 1024 * 1024)
            throw new CoreException("import_invalid", "file is larger than 8 MiB");
        var text = await File.ReadAllTextAsync(path);
        // The nested `Work` call in `ImportTextAsync` clears `Busy` again in its own finally.
        Busy = false; // ImportTextAsync sets it again
        await ImportTextAsync(text);
    });

    public Task AddSubscriptionAsync(string url, string? name) => Work(() => AddSubscriptionCore(url, name));

    private async Task AddSubscriptionCore(string url, string? name)
    {
        url = url.Trim();
        // Duplicates are found by exact URL match after trimming. The empty message makes
        // `Describe` show only the localized "exists" text.
        if (_store.Vault.Subscriptions.Any(s => s.Url == url)) throw new CoreException("exists", "");
        var sub = new Subscription { Url = url, Name = string.IsNullOrWhiteSpace(name) ? Store.HostOf(url) : name.Trim() };
        _store.SaveVault(v => v.Subscriptions.Add(sub));
        RefreshLists();
        // The subscription is saved before the first fetch. A failed fetch leaves it listed, with
        // `LastError` set for a `CoreException`, and the exception reaches `Work`'s toast.
        await UpdateSubscriptionCore(sub.Id);
        Toast(Loc.F("sub_added", sub.Name, _store.Vault.Subscriptions.First(s => s.Id == sub.Id).ProfileCount));
    }

    private async Task UpdateSubscriptionCore(string id)
    {
        var sub = _store.Vault.Subscriptions.First(s => s.Id == id);
        AppLog.Add("updating subscription " + Redactor.SafeUrl(sub.Url));
        try
        {
            var parsed = await _cli.FetchAsync(sub.Url,
                Settings.SendHwid ? DeviceInfo.Headers() : null);
            _store.ApplySubscription(id, parsed);
            AppLog.Add($"subscription updated: {parsed.Profiles?.Count ?? 0} servers, {parsed.Errors?.Count ?? 0} rejected");
        }
        catch (CoreException e)
        {
            _store.SaveVault(v =>
            {
                var s = v.Subscriptions.FirstOrDefault(x => x.Id == id);
                if (s != null) s.LastError = Loc.Error(e.Kind);
            });
            throw;
        }
        finally { RefreshLists(); }
    }

    public Task UpdateSubscriptionAsync(SubscriptionItem item) => Work(async () =>
    {
        await UpdateSubscriptionCore(item.Sub.Id);
        Toast(Loc.F("sub_added", item.Sub.Name, _store.Vault.Subscriptions.First(s => s.Id == item.Sub.Id).ProfileCount));
    });

    public Task UpdateAllAsync() => Work(async () =>
    {
        var ok = 0; var failed = 0;
        // Iterates a copy, so vault saves during the awaits cannot disturb the enumeration.
        // Failures are counted, not rethrown.
        foreach (var s in _store.Vault.Subscriptions.ToList())
        {
            try { await UpdateSubscriptionCore(s.Id); ok++; }
            catch { failed++; }
        }
        Toast(Loc.F("subs_all", ok, failed));
    });

    private readonly System.Windows.Threading.DispatcherTimer _subTimer;

    private async Task AutoUpdateSubscriptionsAsync()
    {
        // Skips while another operation holds `Busy`. The setting is checked here too because
        // `InitAsync` calls this directly.
        if (!Settings.AutoUpdateSubscriptions || Busy) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var s in _store.Vault.Subscriptions.ToList())
        {
            if (s.AutoUpdateHours <= 0) continue;
            // `AutoUpdateHours` of 12 means 43,200,000 ms, so a subscription updated 10 hours ago
            // is skipped on this tick. Zero or less disables auto-update.
            if (now - s.UpdatedAt < s.AutoUpdateHours * 3600_000L) continue; // not due yet
            try { await UpdateSubscriptionCore(s.Id); }
            catch { /* surfaced in the list through LastError */ }
        }
    }

    public void SetInterval(SubscriptionItem item, int hours)
    {
        _store.SaveVault(v =>
        {
            var s = v.Subscriptions.FirstOrDefault(x => x.Id == item.Sub.Id);
            // Negative input is clamped to 0, which turns auto-update off for that subscription.
            if (s != null) s.AutoUpdateHours = Math.Max(0, hours);
        });
    }

    public void DeleteSubscription(SubscriptionItem item)
    {
        _store.SaveVault(v =>
        {
            v.Subscriptions.RemoveAll(s => s.Id == item.Sub.Id);
            // Deleting a subscription also removes every profile imported from it.
            v.Profiles.RemoveAll(p => p.SubscriptionId == item.Sub.Id);
        });
        RefreshLists();
    }

    // --- split mode --------------------------------------------------------

    public ObservableCollection<RuleItem> SplitDraft { get; }
    private bool _splitDraftEnabled;
    public bool SplitDraftEnabled
    {
        get => _splitDraftEnabled;
        set { Set(ref _splitDraftEnabled, value); Raise(nameof(SplitDescription)); Raise(nameof(SplitEmptyWarning)); }
    }
    public string SplitDescription => SplitDraftEnabled ? Loc.T("split_on") : Loc.T("split_off");
    public bool SplitEmptyWarning => SplitDraftEnabled && SplitDraft.Count == 0;

    private bool _splitDns = true;
    public bool SplitDnsViaProxy { get => _splitDns; set => Set(ref _splitDns, value); }

    private static ImageSource? IconFor(AppRule r)
    {
        // Only path rules pointing at an existing file get an icon. Other rules show none.
        if (r.Match != "path" || !File.Exists(r.Path)) return null;
        return AppDiscovery.IconOf(r.Path);
    }

    public void AddRules(IEnumerable<AppRule> rules)
    {
        foreach (var r in rules)
        {
            // A rule is skipped when the draft already holds the same match kind with the same
            // path, ignoring case.
            if (SplitDraft.Any(x => string.Equals(x.Rule.Path, r.Path, StringComparison.OrdinalIgnoreCase)
                                    && x.Rule.Match == r.Match)) continue;
            SplitDraft.Add(new RuleItem { Rule = r, Icon = IconFor(r) });
        }
        Raise(nameof(SplitEmptyWarning));
    }

    public void RemoveRule(RuleItem r) { SplitDraft.Remove(r); Raise(nameof(SplitEmptyWarning)); }
    public void ClearRules() { SplitDraft.Clear(); Raise(nameof(SplitEmptyWarning)); }

    /// <summary>
    /// Discards unsaved draft edits by reloading all three values from settings.
    /// </summary>
    public void LoadSplitDraft()
    {
        SplitDraft.Clear();
        foreach (var r in Settings.SplitApps)
            SplitDraft.Add(new RuleItem { Rule = r, Icon = IconFor(r) });
        SplitDraftEnabled = Settings.SplitEnabled;
        SplitDnsViaProxy = Settings.SplitDnsViaProxy;
    }

    public async Task SaveSplitAsync()
    {
        // Serialized snapshots before and after the save are compared to detect a change. Apps are
        // reduced to path plus match kind.
        var before = System.Text.Json.JsonSerializer.Serialize(new { Settings.SplitEnabled, Settings.SplitDnsViaProxy, Apps = Settings.SplitApps.Select(a => a.Path + a.Match).ToList() });
        _store.SaveSettings(s =>
        {
            s.SplitEnabled = SplitDraftEnabled;
            s.SplitDnsViaProxy = SplitDnsViaProxy;
            s.SplitApps = SplitDraft.Select(x => x.Rule).ToList();
            return s;
        });
        var after = System.Text.Json.JsonSerializer.Serialize(new { Settings.SplitEnabled, Settings.SplitDnsViaProxy, Apps = Settings.SplitApps.Select(a => a.Path + a.Match).ToList() });
        Raise(nameof(ModeText));
        Toast(Loc.T("saved"));

        // A live tunnel is restarted only when something changed. An enabled split list with no
        // apps is saved but not applied, so the running tunnel keeps its old routing.
        if (before != after && IsActive)
        {
            if (Settings.SplitEnabled && Settings.SplitApps.Count == 0)
            {
                Toast(Loc.T("split_empty"));
                return;
            }
            await ApplyRoutingAsync();
        }
    }

    // --- settings ----------------------------------------------------------

    public async Task SaveSettingsAsync(Action<AppSettings> change, bool routing)
    {
        // Only these three settings are compared, so other changes never restart the tunnel.
        var before = System.Text.Json.JsonSerializer.Serialize(new { Settings.RemoteDns, Settings.Ipv6, Settings.BypassLan });
        _store.SaveSettings(s => { change(s); return s; });
        // Autostart registration errors are ignored, and the other settings still apply.
        try { Autostart.Set(Settings.StartWithWindows); } catch { }
        if (Settings.AutoUpdateSubscriptions) _subTimer.Start(); else _subTimer.Stop();
        // Auto-reconnect is pushed straight to a running core and needs no restart.
        if (IsActive) { try { await _host.Client.SetAutoReconnectAsync(Settings.AutoReconnect); } catch { } }
        var after = System.Text.Json.JsonSerializer.Serialize(new { Settings.RemoteDns, Settings.Ipv6, Settings.BypassLan });
        // Only these switches change the running config; the rest apply later.
        if (routing && before != after && IsActive) await ApplyRoutingAsync();
    }

    private bool _serviceOk;
    public bool ServiceOk { get => _serviceOk; set { Set(ref _serviceOk, value); Raise(nameof(ServiceText)); } }
    public string ServiceText => ServiceOk ? Loc.T("service_ok") : Loc.T("service_missing");

    public async Task CheckServiceAsync()
    {
        // The service counts as OK only when it is installed and the core also answers.
        var installed = CoreHost.ServiceInstalled();
        if (installed) installed = await _host.IsAvailableAsync();
        ServiceOk = installed;
    }

    public Task InstallServiceAsync() => Work(async () =>
    {
        await CoreHost.InstallServiceAsync();
        // Waits 1.5 seconds before the check so the newly installed service has time to come up.
        await Task.Delay(1500);
        await CheckServiceAsync();
    });

    // --- logs --------------------------------------------------------------

    private string _logs = "";
    public string Logs { get => _logs; set => Set(ref _logs, value); }

    public async Task RefreshLogsAsync()
    {
        // App log lines come first, then engine lines. An unreachable core adds a note instead of
        // failing.
        var lines = new List<string>(AppLog.Snapshot());
        try
        {
            var resp = await _host.Client.LogsAsync();
            if (resp.Logs != null) lines.AddRange(resp.Logs);
        }
        catch { lines.Add("(core not running — no engine logs)"); }
        Logs = string.Join(Environment.NewLine, lines);
    }

    public async Task ClearLogsAsync()
    {
        AppLog.Clear();
        // Failure to clear the engine logs is ignored, and the refresh still runs.
        try { await _host.Client.ClearLogsAsync(); } catch { }
        await RefreshLogsAsync();
    }

    private string _versions = "";
    public string Versions { get => _versions; set => Set(ref _versions, value); }

    public async Task LoadVersionsAsync()
    {
        try
        {
            var v = await _cli.VersionAsync();
            // Any failure shows the formatted error in place of the versions.
            Versions = $"sing-box {v.SingBox}\nKerosine core {v.Core} · {v.Go}";
        }
        catch (Exception e) { Versions = Describe(e); }
    }

    // --- shutdown ----------------------------------------------------------

    public async Task ShutdownAsync()
    {
        // Stops polling, then stops a tunnel that is up or still starting. Errors are ignored so
        // shutdown always completes.
        _poll.Stop();
        if (IsActive || Phase == Phase.Connecting)
            try { await _host.Client.StopAsync(); } catch { }
    }
}
