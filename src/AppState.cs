using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using Belvozo.Services;
using Belvozo.Services.Account;
using Belvozo.Views;

namespace Belvozo;

// The single source of truth. Collector results are marshalled onto the UI
// dispatcher, so every ObservableCollection and every bound property
// is only ever touched from the UI thread. That is what keeps the lists stable.
public sealed class AppState : Observable, IDisposable
{
    public static AppState? Current { get; private set; } = null;
    public static readonly TimeSpan SnoozeTime = TimeSpan.FromMinutes(10);

    // Apps whose firewall rules must always exist while blocking is on. Without
    // svchost the whole Windows network stack stops working; "System" covers
    // kernel ports (445/139), the own process path keeps NetConnector itself reachable.
    private static readonly string[] SystemEssentials =
    [
        Path.Combine(Environment.SystemDirectory, "svchost.exe"),
        "System",
        Environment.ProcessPath ?? "",
    ];

    private const int MaxHostsPerApp = 300;
    private const int MaxResolveQueue = 2000;
    private const int MaxResolvedRemembered = 20000;

    private double _minAccIn, _minAccOut;
    private int _minTicks;
    private double _hourAccIn, _hourAccOut;
    private int _hourTicks;

    public readonly TrafficMonitor Monitor = new();
    public readonly BlockedWatcher Blocked = new();
    public readonly UsageStore Store = new();

    public ObservableCollection<AppEntry> Apps { get; } = new();
    public ObservableCollection<AlertEntry> Alerts { get; } = new();
    public ObservableCollection<DeviceEntry> Devices { get; } = new();
    public ObservableCollection<AskRequest> AskQueue { get; } = new();
    private readonly Dictionary<string, AppEntry> _appIndex = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _resolveQueue = new();
    private readonly HashSet<string> _resolving = new();

    /// <summary>
    /// Capacities are in points. 300 one-second points make five minutes, 1440 minutes make one
    /// day, and 720 hours make 30 days.
    /// </summary>
    public RateHistory TotalSeconds { get; } = new(300);
    public RateHistory TotalMinutes { get; } = new(60 * 24);
    public RateHistory TotalHours { get; } = new(24 * 30);

    private double _rateIn, _rateOut;
    public double RateIn
    {
        get => _rateIn;
        private set { Set(ref _rateIn, value, nameof(RateIn)); Raise(nameof(RateInText)); }
    }
    public double RateOut
    {
        get => _rateOut;
        private set { Set(ref _rateOut, value, nameof(RateOut)); Raise(nameof(RateOutText)); }
    }
    public string RateInText => Format.Rate(RateIn);
    public string RateOutText => Format.Rate(RateOut);
    private long _sessionIn, _sessionOut;
    public long SessionIn
    {
        get => _sessionIn;
        private set { Set(ref _sessionIn, value, nameof(SessionIn)); Raise(nameof(SessionText)); }
    }
    public long SessionOut
    {
        get => _sessionOut;
        private set { Set(ref _sessionOut, value, nameof(SessionOut)); Raise(nameof(SessionText)); }
    }
    public string SessionText => $"↓ {Format.Bytes(SessionIn)}  ↑ {Format.Bytes(SessionOut)}";

    private bool _askMode;
    private bool _askDialogOpen;
    private int _policyVersion;
    // A toggle in progress must not be overwritten by the 20-second Windows re-check.
    private volatile bool _policyPending;
    private bool _otherFirewallActive;
    private bool _blockAll;
    private bool _alertsEnabled = true;
    private bool _notifyNewApp = true;
    private bool _minimizeToTray = true;
    private int _unreadAlerts;

    public bool AskMode
    {
        get => _askMode;
        set
        {
            if (_askMode == value) return;
            // A second toggle while the question is open only snaps the switch back.
            if (_askDialogOpen)
            {
                // The raise is queued, not done inline, so the toggle re-reads the unchanged value
                // after the binding has finished writing.
                _ui.BeginInvoke(() => Raise(nameof(AskMode)));
                return;
            }
            // Only turning on needs an active account. Turning off always proceeds.
            if (value && !AccountService.Current.IsActive)
            {
                _ui.BeginInvoke(() =>
                {
                    Raise(nameof(AskMode));
                    (System.Windows.Application.Current as App)?.ShowAccountWindow();
                });
                return;
            }
            if (value)
            {
                // Counts the same apps MarkAllKnownAllowed would change: undecided ones with a
                // usable program path.
                int known = Apps.Count(a => a.State == FirewallState.Ask && IsRulable(a.Path));
                string text = (OtherFirewallActive ? "GlassWire's firewall is on. It controls the same Windows Firewall settings and will fight with NetConnector, so turn it off in GlassWire first.\n\n" : "") +
                    "New apps will be blocked until you allow them in a popup — once per app.\n\n" +
                    $"Allow the {known} apps NetConnector has already seen on this PC, so only new apps ask? Windows services stay allowed either way, and NetConnector starts with Windows so nothing is left blocked after a restart.";
                // Cleared in the finally below, so the flag cannot stay set if the dialog throws.
                _askDialogOpen = true;
                int choice;
                try
                {
                    choice = MacAlert.Show(null, "Turn on Ask to Connect?", text, new[] { "Allow Known Apps", "Ask for Every App", "Cancel" });
                }
                finally { _askDialogOpen = false; }
                // Buttons map by index: 0 is Allow Known Apps, 1 is Ask for Every App, 2 is
                // Cancel.
                if (choice == 2)
                {
                    _ui.BeginInvoke(() => Raise(nameof(AskMode)));
                    return;
                }
                // Choice 1 skips the marking, so every undecided app will prompt. The essentials
                // are allowed either way.
                if (choice == 0) MarkAllKnownAllowed();
                EnsureSystemEssentials();
            }
            CommitAskMode(value);
        }
    }

    private void CommitAskMode(bool value)
    {
        Set(ref _askMode, value, nameof(AskMode));
        Store.SetSetting("askMode", value.ToString());
        Raise(nameof(StatusText));
        _policyVersion++;
        // Set before the worker starts, so the 20-second re-check cannot read a half-applied
        // policy and flip the switch back.
        _policyPending = true;
        if (value)
        {
            AddAlert(AlertKind.Info, "Ask to connect: preparing rules", "Writing firewall rules for the apps you already decided. Blocking starts when this is done.");
            // Rules first, then the block policy, so decided apps never lose their connection.
            _ = Task.Run(async () =>
            {
                await SyncRules();
                await ApplyPolicy(true);
                EnsureAutoStart();
            });
            return;
        }
        // Pending prompts are dropped when blocking goes off. Answering one later would still
        // write a rule.
        AskQueue.Clear();
        _ = Task.Run(() => ApplyPolicy(false));
    }

    public void RememberAskForResume() => Store.SetSetting("askResume", _askMode ? "True" : "False");

    public async Task TurnOffAskAsync(bool keepChoice = false)
    {
        if (!_askMode) return;
        Set(ref _askMode, false, nameof(AskMode));
        // With keepChoice the stored askMode stays True, so TurnOnAskByDefault turns blocking back
        // on at the next start.
        if (!keepChoice) Store.SetSetting("askMode", "False");
        AskQueue.Clear();
        Raise(nameof(StatusText));
        _policyVersion++;
        _policyPending = true;
        await ApplyPolicy(false);
    }

    // Blocking without NetConnector running would leave new apps blocked
    // after a reboot, so make sure it starts with Windows.
    private void EnsureAutoStart()
    {
        try
        {
            if (AutoStart.IsEnabled()) return;
            bool ok = AutoStart.Enable();
            // Marshalled because this runs on a worker thread.
            _ui.BeginInvoke(() =>
                AddAlert(AlertKind.Info,
                    ok ? "NetConnector will start with Windows" : "Could not turn on automatic start",
                    ok ? "NetConnector now starts when you sign in, so Ask to connect keeps working after a reboot. Change it in Settings."
                       : "Install NetConnector with the installer from downloads.example, or new apps will stay blocked after a reboot while NetConnector is not running."));
        }
        catch { }
    }

    public bool OtherFirewallActive
    {
        get => _otherFirewallActive;
        private set => Set(ref _otherFirewallActive, value, nameof(OtherFirewallActive));
    }

    public string OtherFirewallText =>
        "GlassWire's firewall is ON and controls the same Windows Firewall. Turn it off in GlassWire (Firewall tab), or the two programs will keep overriding each other.";

    private void RefreshOtherFirewall()
    {
        bool active = FirewallService.IsGlassWireFirewallActive();
        _ui.BeginInvoke(() =>
        {
            // Only a change raises an alert, so the 20-second re-check stays quiet otherwise.
            if (active == OtherFirewallActive) return;
            OtherFirewallActive = active;
            AddAlert(AlertKind.Info, active ? "GlassWire firewall detected" : "GlassWire firewall is off",
                active ? OtherFirewallText : "NetConnector now controls Windows Firewall alone.");
        });
    }

    public bool BlockAll
    {
        get => _blockAll;
        set
        {
            // Set returns false when the value did not change, and nothing is stored then.
            if (!Set(ref _blockAll, value, nameof(BlockAll))) return;
            Store.SetSetting("blockAll", value.ToString());
            Raise(nameof(StatusText));
        }
    }

    public string StatusText => AskMode ? "Ask to Connect" : "Click to Block";

    public bool AlertsEnabled
    {
        get => _alertsEnabled;
        set { Set(ref _alertsEnabled, value, nameof(AlertsEnabled)); Store.SetSetting("alerts", value.ToString()); }
    }
    public bool NotifyNewApp
    {
        get => _notifyNewApp;
        set { Set(ref _notifyNewApp, value, nameof(NotifyNewApp)); Store.SetSetting("notifyNewApp", value.ToString()); }
    }
    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set { Set(ref _minimizeToTray, value, nameof(MinimizeToTray)); Store.SetSetting("minimizeToTray", value.ToString()); }
    }
    public int UnreadAlerts
    {
        get => _unreadAlerts;
        set => Set(ref _unreadAlerts, value, nameof(UnreadAlerts));
    }

    public string MonitorStatus => Monitor.IsEtwActive ? "Per-app monitoring (ETW)" : "Interface totals only — " + Monitor.StartupError;

    public Task InitialSync { get; private set; } = Task.CompletedTask;
    private readonly SemaphoreSlim _ruleLock = new(1, 1);
    private readonly Dictionary<string, (DateTime Settle, int Attempt, DateTime WindowStart)> _repair = new();
    private readonly Dictionary<string, DateTime> _snoozed = new();
    private readonly HashSet<string> _unrulableWarned = new();

    public event Action<AskRequest>? AskRequested;
    public event Action<AlertEntry>? AlertRaised;
    private readonly Dictionary<string, string?> _hostNames;

    // The UI dispatcher is passed in.
    public AppState(Dispatcher ui)
    {
        // Assigned first so anything created below can already reach this instance.
        Current = this;
        _ui = ui;
        _hostNames = Store.LoadHostNames();

        foreach (var (key, name, path, firstSeen, state) in Store.LoadApps())
        {
            // Defensive: the store is cleaned up too, but never let a per-PID or
            // dynamic-service entry re-enter through the DB.
            if (ProcessInfo.IsTransientKey(key) || _appIndex.ContainsKey(key))
                continue;
            // If the store holds a key twice, the first entry wins. LastSeen starts at FirstSeen
            // until traffic arrives.
            var a = new AppEntry { Key = key, Path = path, Name = name, FirstSeen = firstSeen, State = state, LastSeen = firstSeen };
            _appIndex[key] = a;
            Apps.Add(a);
        }
        foreach (var al in Store.LoadAlerts(500)) Alerts.Add(al);
        foreach (var d in Store.LoadDevices()) Devices.Add(d);

        // Read the real state back. NetConnector sets the policy only when you
        // turn it on, so a restart that trusted its own last write could leave
        // the switch on while Windows is allowing everything.
        _askMode = FirewallService.IsBlockOutbound() == true;
        _otherFirewallActive = FirewallService.IsGlassWireFirewallActive();
        // blockAll defaults to off. The other settings default to on unless the stored value is
        // exactly "False".
        _blockAll = Store.GetSetting("blockAll") == "True";
        _alertsEnabled = Store.GetSetting("alerts") != "False";
        _notifyNewApp = Store.GetSetting("notifyNewApp") != "False";
        _minimizeToTray = Store.GetSetting("minimizeToTray") != "False";
    }

    private readonly Dispatcher _ui;

    public void Start()
    {
        // Handlers are attached before each watcher starts, so no early tick or block event is
        // lost.
        Monitor.Tick += OnTick;
        Monitor.Start();
        Blocked.Blocked += OnBlocked;
        Blocked.Start();
        // With blocking already on, keep the Windows essentials allowed.
        if (AskMode) EnsureSystemEssentials();
        if (OtherFirewallActive)
            AddAlert(AlertKind.Info, "GlassWire firewall detected", OtherFirewallText);
        if (Blocked.StartupError != null)
            AddAlert(AlertKind.Info, "Ask to connect popups cannot appear",
                "NetConnector could not watch the Windows Security log for blocked connections (" + Blocked.StartupError +
                "). With Ask to connect on, new apps are blocked without a popup. Restart NetConnector as administrator.");
        LoadIconsWhenIdle();
        // Kept as a task so callers can wait for the first reconciliation with Windows Firewall.
        InitialSync = Task.Run(SyncRules);
        _ = Task.Run(ResolveLoop);
        _ = Task.Run(DeviceLoop);
        _ = Task.Run(MaintenanceLoop);

        var flushTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, (_, _) => FlushUsage(), _ui);
        flushTimer.Start();
        // Rule re-checks run on a worker, never on the renderer.
        var recheckTimer = new DispatcherTimer(TimeSpan.FromSeconds(20), DispatcherPriority.Background, (_, _) => _ = Task.Run(() => { RefreshPolicyFromWindows(); RefreshOtherFirewall(); }), _ui);
        recheckTimer.Start();
    }

    private void OnTick(List<TrafficSample> samples, List<ConnectEvent> connects, long totalIn, long totalOut)
        => _ui.BeginInvoke(DispatcherPriority.Background, () =>
        {
            var deltas = new Dictionary<AppEntry, (double, double)>();
            var now = DateTime.Now;

            foreach (var s in samples)
            {
                var path = ProcessInfo.PathForPid(s.Pid);
                var app = GetOrCreateApp(path, s.Pid);
                var d = deltas.GetValueOrDefault(app);
                deltas[app] = (d.Item1 + s.BytesIn, d.Item2 + s.BytesOut);
                app.BytesIn += s.BytesIn;
                app.BytesOut += s.BytesOut;
                app.LastSeen = now;

                if (!app.HostIndex.TryGetValue(s.RemoteAddress, out var h))
                {
                    // Capped at MaxHostsPerApp. The least recently seen host is evicted first.
                    if (app.Hosts.Count >= MaxHostsPerApp)
                        EvictOldestHost(app);
                    h = new HostEntry { Address = s.RemoteAddress, HostName = _hostNames.GetValueOrDefault(s.RemoteAddress) };
                    app.HostIndex[s.RemoteAddress] = h;
                    app.Hosts.Add(h);
                    // Lookups are queued only for new public hosts without a cached name. They are
                    // skipped once 2000 are waiting.
                    if (h.HostName == null && IsPublic(s.RemoteAddress) && _resolveQueue.Count < MaxResolveQueue)
                        _resolveQueue.Enqueue(s.RemoteAddress);
                }
                h.BytesIn += s.BytesIn;
                h.BytesOut += s.BytesOut;
                h.LastSeen = now;
                // Per-host bytes wait here until FlushUsage. Evicting a host from Hosts does not
                // drop them.
                var p = app.PendingUsage.GetValueOrDefault(s.RemoteAddress);
                app.PendingUsage[s.RemoteAddress] = (p.Item1 + s.BytesIn, p.Item2 + s.BytesOut);
            }

            foreach (var c in connects)
                GetOrCreateApp(ProcessInfo.PathForPid(c.Pid), c.Pid).Connections++;

            // Push this second into every app's history. The card reads the
            // array, so pushing keeps its graph moving during idle seconds too.
            foreach (var app in Apps)
            {
                var d = deltas.GetValueOrDefault(app);
                app.History.Push(d.Item1, d.Item2);
                if (app.RateIn != d.Item1) app.RateIn = d.Item1;
                if (app.RateOut != d.Item2) app.RateOut = d.Item2;
            }
            // totalIn is this tick's byte count, shown directly as the per-second rate.
            RateIn = totalIn; RateOut = totalOut;
            SessionIn += totalIn; SessionOut += totalOut;
            TotalSeconds.Push(totalIn, totalOut);

            _minAccIn += totalIn; _minAccOut += totalOut; _minTicks++;
            // Each tick counts as one second. After 60 ticks the minute sum is divided by 60 to
            // give average bytes per second: a steady 1000 B/s sums to 60000 and pushes 1000. The
            // minute sums also feed the hour.
            if (_minTicks >= 60) { TotalMinutes.Push(_minAccIn / 60, _minAccOut / 60); _hourAccIn += _minAccIn; _hourAccOut += _minAccOut; _hourTicks++; _minAccIn = _minAccOut = 0; _minTicks = 0; }
            // This check runs on the same tick that completes the 60th minute. The hour sum holds
            // 3600 seconds of bytes, so dividing by 3600 gives bytes per second: 60 minutes at
            // 1000 B/s is 3,600,000 / 3600 = 1000.
            if (_hourTicks >= 60) { TotalHours.Push(_hourAccIn / 3600, _hourAccOut / 3600); _hourAccIn = _hourAccOut = 0; _hourTicks = 0; }
            Ticked?.Invoke();
        });

    public event Action? Ticked;
    private static void EvictOldestHost(AppEntry app)
    {
        HostEntry? oldest = null;
        foreach (var h in app.Hosts)
            if (oldest == null || h.LastSeen < oldest.LastSeen) oldest = h;
        if (oldest == null) return;
        app.Hosts.Remove(oldest);
        app.HostIndex.Remove(oldest.Address);
    }

    // Loads icons a handful at a time so a big startup list does not hitch.
    private void LoadIconsWhenIdle()
    {
        var pending = new Queue<AppEntry>(Apps.Where(a => a.Icon == null && !string.IsNullOrEmpty(a.Path)));
        if (pending.Count == 0) return;
        var timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, _ui) { Interval = TimeSpan.FromMilliseconds(20) };
        timer.Tick += (_, _) =>
        {
            // At most 8 icons per 20 ms idle tick, so 200 apps take 25 ticks.
            for (int n = 0; n < 8 && pending.Count > 0; n++)
            {
                var a = pending.Dequeue();
                // Checked again because the icon may have been set since the queue was built.
                if (a.Icon == null) a.Icon = ProcessInfo.IconFor(a.Path);
            }
            if (pending.Count == 0) timer.Stop();
        };
        timer.Start();
    }
    // Only real public destinations get a reverse DNS lookup. Making every app
    // card reach out to the router and ISP resolver for "192.168.x.x" would leak
    // the network's layout to those servers for no benefit.
    private static bool IsPublic(string addr) =>
        !addr.StartsWith("10.") && !addr.StartsWith("192.168.") && !addr.StartsWith("127.") &&
        !addr.StartsWith("169.254.") && addr != "::1" && !addr.StartsWith("fe80") && !addr.StartsWith("ff") &&
        !addr.StartsWith("224.") && !addr.StartsWith("239.") && !addr.EndsWith(".255") && addr != "255.255.255.255" &&
        !(addr.StartsWith("172.") && int.TryParse(addr.Split('.')[1], out var o) && o is >= 16 and <= 31);

    public AppEntry GetOrCreateApp(string? path, int pid, bool silent = false)
    {
        var key = ProcessInfo.KeyFor(path, pid);
        if (_appIndex.TryGetValue(key, out var a)) return a;
        a = new AppEntry { Key = key, Path = path ?? "", Name = ProcessInfo.NameFor(path, pid) };
        a.Icon = ProcessInfo.IconFor(path);
        _appIndex[key] = a;
        Apps.Add(a);
        // PID-only keys are not persisted at all: a restart can never hand that
        // PID to a different program with the same key.
        if (ProcessInfo.IsTransientKey(key)) return a;
        Store.UpsertApp(a);
        // An alert about a brand-new version already replaces the per-app alert.
        if (!silent && InheritFromPreviousVersion(a)) return a;
        if (!silent && NotifyNewApp)
            AddAlert(AlertKind.NewApp, $"{a.Name} connected for the first time", a.Path, a);
        return a;
    }

    private void FlushUsage(bool wait = false)
    {
        // Rows take the day of the flush, so bytes gathered just before midnight count for the new
        // day.
        var day = DateTime.Now.ToString("yyyy-MM-dd");
        var rows = new List<(string app, string host, long i, long o)>();
        foreach (var app in Apps)
        {
            if (app.PendingUsage.Count == 0) continue;
            foreach (var (host, (i, o)) in app.PendingUsage) rows.Add((app.Key, host, i, o));
            // Pending usage is cleared before the write. If the write fails, the rows are only
            // logged and not retried.
            app.PendingUsage.Clear();
        }
        if (rows.Count == 0) return;
        // Synchronous when called from Dispose, so the write finishes before the store is closed.
        if (wait) {
            try { Store.AddUsageBatch(day, rows); } catch (Exception ex) { CrashLog.Write("usage flush failed: " + ex.Message); }
        } else {
            _ = Task.Run(() => { try { Store.AddUsageBatch(day, rows); } catch (Exception ex) { CrashLog.Write("usage flush failed: " + ex.Message); } });
        }
    }

    private async Task MaintenanceLoop()
    {
        // First run 20 s after start, then once a day.
        await Task.Delay(TimeSpan.FromSeconds(20));
        while (true)
        {
            try { var (usage, alerts, hosts, transient) = Store.RunMaintenance(UsageStore.UsageRetentionDays, UsageStore.MaxStoredAlerts); if (usage + alerts + hosts + transient > 0) CrashLog.Write($"maintenance: removed {usage} old usage rows, {alerts} old alerts, {hosts} unused host names, {transient} per-PID app entries"); }
            catch (Exception ex) { CrashLog.Write("maintenance failed: " + ex.Message); }
            // Runs on the UI thread because it reads and changes Apps.
            try { await _ui.InvokeAsync(CleanupRemovedVersions); }
            catch (Exception ex) { CrashLog.Write("version clean-up failed: " + ex.Message); }
            await Task.Delay(TimeSpan.FromHours(24));
        }
    }

    private async Task ResolveLoop()
    {
        while (true)
        {
            while (_resolveQueue.TryDequeue(out var addr))
            {
                lock (_resolving)
                {
                    // Past MaxResolvedRemembered the set is emptied, so an address may be looked
                    // up again later.
                    if (_resolving.Count > MaxResolvedRemembered) _resolving.Clear();
                    // An address already attempted is skipped, whether or not its lookup found a
                    // name.
                    if (!_resolving.Add(addr)) continue;
                }
                var name = await DeviceScanner.ResolveAsync(addr);
                if (name != null)
                {
                    // Stored from the worker thread. Only the cache and the bound hosts are
                    // updated on the UI thread.
                    Store.SetHostName(addr, name);
                    _ui.BeginInvoke(() =>
                    {
                        _hostNames[addr] = name;
                        foreach (var app in Apps)
                            if (app.HostIndex.TryGetValue(addr, out var h)) { h.HostName = name; h.RaiseDisplay(); }
                    });
                }
            }
            await Task.Delay(300);
        }
    }

    /// <summary>
    /// "System" is the only path accepted without a directory. Any other needs a backslash and an
    /// existing file.
    /// </summary>
    private static bool IsRulable(string? path) => !string.IsNullOrEmpty(path) && (path == "System" || path.Contains('\\') && File.Exists(path));

    // Flipping the outbound policy is two netsh calls; NEVER run them on the
    // renderer. Verifies the flip actually happened and rolls the switch back
    // if something else — another firewall program, Group Policy — reverted it.
    private async Task ApplyPolicy(bool wanted)
    {
        await _ruleLock.WaitAsync();
        try
        {
            // Read on the UI thread because AskMode is only touched there. If the user toggled
            // again before the lock came free, the later call applies the final value.
            if (await _ui.InvokeAsync(() => AskMode) != wanted) return; // changed meanwhile, do not fight it
            FirewallService.SetBlockOutbound(wanted);
            var actual = FirewallService.IsBlockOutbound();
            await _ui.InvokeAsync(() =>
            {
                // Cleared on the UI thread, so the 20-second re-check resumes only after this
                // toggle's outcome is visible.
                _policyPending = false;
                if (actual == null)
                {
                    AddAlert(AlertKind.Info, "Could not verify the firewall policy", "netsh gave no answer. NetConnector will re-check in 20 seconds.");
                    return;
                }
                if (actual != wanted)
                {
                    // Snap the switch to what Windows reports. Bumping the version makes any
                    // background re-check already in flight discard its older reading.
                    Set(ref _askMode, actual.Value, nameof(AskMode));
                    Raise(nameof(StatusText));
                    _policyVersion++;
                    AddAlert(AlertKind.Info, "Could not change the firewall policy", $"Windows Firewall still reports outbound = {(actual.Value ? "Block" : "Allow")}. Another firewall program may be controlling it.");
                    return;
                }
                if (wanted)
                    AddAlert(AlertKind.Info, "Ask to connect enabled", "New apps are blocked until you allow them in the popup.");
                else
                    AddAlert(AlertKind.Info, "Ask to connect disabled", "Outbound connections are allowed by default again.");
            });
        }
        catch (Exception ex)
        {
            // Cleared so the 20-second re-check resumes and snaps the switch to what Windows
            // reports.
            _ui.BeginInvoke(() =>
            {
                _policyPending = false;
                AddAlert(AlertKind.Info, "Could not change the firewall policy", ex.Message);
            });
        }
        finally { _ruleLock.Release(); }
    }

    // Background re-check: if another program (or a group policy) changed the
    // firewall policy, don't leave the UI claiming otherwise.
    public void RefreshPolicyFromWindows()
    {
        if (_policyPending) return;              // our own toggle is mid-flight
        // Captured before the slow netsh read, so any state change made during the read
        // invalidates this result.
        int version = _policyVersion;
        var actual = FirewallService.IsBlockOutbound();
        if (actual == null) return;
        _ui.BeginInvoke(() =>
        {
            // Re-checked on the UI thread because a toggle may have started, or the version may
            // have moved, while netsh was being read. A stale reading is dropped instead of
            // overwriting the newer state.
            if (_policyPending || version != _policyVersion || actual.Value == AskMode) return;
            Set(ref _askMode, actual.Value, nameof(AskMode));
            Raise(nameof(StatusText));
            _policyVersion++;
            if (!actual.Value) AskQueue.Clear(); // a stale popup would re-add a rule
            AddAlert(AlertKind.Info, actual.Value ? "Outbound blocking was turned on outside NetConnector" : "Outbound blocking was turned off outside NetConnector",
                "Windows Firewall's default outbound action changed. The switch now shows the real state.");
        });
    }

    // The same rule-writing lock that SyncRules uses, so a user's decision can
    // never interleave with a running sync and receive a stale rule.
    private Task RuleWrite(Action action) => Task.Run(async () =>
    {
        await _ruleLock.WaitAsync();
        try { action(); }
        catch { /* netsh can fail; the next sync re-applies everything */ }
        finally { _ruleLock.Release(); }
    });

    private void OnBlocked(BlockedAttempt b)
    {
        _ui.BeginInvoke(() =>
        {
            // For a brand-new entry, GetOrCreateApp can already decide it through version
            // inheritance, before the state checks below.
            var app = GetOrCreateApp(b.ExePath, b.Pid);
            // An explicit Allow with live traffic means Windows dropped the rule.
            // Re-apply it rather than asking.
            if (app.State == FirewallState.Allowed)
            {
                TryRepairAllowRule(app);
                return;
            }
            // Blocked apps stay blocked with no popup and no alert.
            if (app.State == FirewallState.Blocked) return;
            if (!AskMode) return;

            // Windows core processes (svchost, lsass) are already allowed, and
            // prompting for them is noise. Apply an Allow rule silently instead.
            if (AppIdentity.IsWindowsSystem(app.Path) && IsRulable(app.Path))
            {
                Decide(app, allow: true, remember: true);
                return;
            }

            // One pending prompt per app. Further blocked connections are ignored while it waits.
            if (AskQueue.Any(q => q.App == app)) return;
            if (_snoozed.TryGetValue(app.Key, out var until))
            {
                if (DateTime.Now < until) return;
                // An expired snooze is dropped here, so the app is asked again on this blocked
                // connection.
                _snoozed.Remove(app.Key);
            }
            if (!IsRulable(app.Path))
            {
                // No program file means no firewall rule can ever appear, and an
                // ask prompt would stay in the queue forever. Say so once.
                if (_unrulableWarned.Add(app.Key))
                    AddAlert(AlertKind.Blocked, $"{app.Name} was blocked", $"NetConnector cannot create a firewall rule for {app.Path}, so it cannot ask about it. It stays blocked while Ask to connect is on.", app);
                return;
            }
            // A new version of an already decided app takes that decision instead of prompting.
            if (InheritFromPreviousVersion(app)) return;
            var req = new AskRequest { App = app, RemoteAddress = b.RemoteAddress, RemotePort = b.RemotePort, Protocol = b.Protocol, Time = b.Time };
            AskQueue.Add(req);
            AskRequested?.Invoke(req);
        });
    }

    // The new-version alert replaces the generic new-app notification, so
    // this does not add a second one.
    private bool InheritFromPreviousVersion(AppEntry app)
    {
        // Only undecided, rulable apps inherit, and only where AppIdentity allows it for this
        // path.
        if (app.State != FirewallState.Ask || !IsRulable(app.Path)) return false;
        var id = AppIdentity.VersionlessPath(app.Path);
        if (id == null) return false;
        if (!AppIdentity.CanInheritDecision(app.Path)) return false;
        AppEntry? best = null;
        foreach (var a in Apps)
        {
            if (a == app || a.State == FirewallState.Ask) continue;
            if (AppIdentity.VersionlessPath(a.Path) != id) continue;
            // The decided copy seen most recently wins, so the newest earlier choice is the one
            // applied.
            if (best == null || a.FirstSeen > best.FirstSeen) best = a;
        }
        if (best == null) return false;
        AddAlert(AlertKind.Info, $"{app.Name}: new version", $"Applied your earlier decision ({best.StateText}) for {best.Path}.", app);
        Decide(app, best.State == FirewallState.Allowed, remember: true);
        ForgetRemovedVersions(app, id);
        return true;
    }

    // Once the newest copy has its own rule, an older copy that has been
    // uninstalled disappears from the list instead of sitting there forever.
    // Copies that are still on disk are never touched.
    private void ForgetRemovedVersions(AppEntry current, string id)
    {
        // Materialised before ForgetApps removes items from Apps.
        ForgetApps(Apps.Where(a => !ReferenceEquals(a, current) &&
                                   AppIdentity.VersionlessPath(a.Path) == id &&
                                   !File.Exists(a.Path)).ToList());
    }

    // Lets undecided copies inherit earlier decisions, then sweeps the whole list
    // for version-folder copies. Uninstalled copies go only when another copy of
    // the same app is still on disk.
    private void CleanupRemovedVersions()
    {
        // Copied with ToList because inheritance can forget apps, which changes Apps during the
        // loop.
        foreach (var late in Apps.Where(a => a.State == FirewallState.Ask && !ProcessInfo.IsTransientKey(a.Key)).ToList())
            InheritFromPreviousVersion(late);

        var stale = new List<AppEntry>();
        foreach (var g in Apps.Select(a => (App: a, Id: AppIdentity.VersionlessPath(a.Path)))
                              .Where(x => x.Id != null).GroupBy(x => x.Id!))
        {
            var copies = g.Select(x => x.App).ToList();
            // A single copy is never removed here, even when its file is gone.
            if (copies.Count < 2) continue;
            var live = copies.Where(a => IsRulable(a.Path)).ToList();
            // With no copy on disk there is nothing to keep instead, so the whole group stays.
            if (live.Count == 0) continue;
            var gone = copies.Except(live).ToList();
            // No copy on disk has a decision yet: keep the newest decided
            // removed copy so its decision can still be inherited.
            if (!live.Any(a => a.State != FirewallState.Ask))
            {
                // When no removed copy is decided, FirstOrDefault yields null and Remove finds
                // nothing. Example: v1 removed and Allowed, v2 removed and Blocked and seen later,
                // v3 on disk still Ask. v2 is kept for inheritance and only v1 is forgotten.
                gone.Remove(gone.Where(a => a.State != FirewallState.Ask).OrderByDescending(a => a.FirstSeen).FirstOrDefault()!);
            }
            stale.AddRange(gone);
        }
        ForgetApps(stale);
        if (stale.Count > 0) CrashLog.Write($"forgot {stale.Count} removed app versions and their rules");
    }

    private void ForgetApps(List<AppEntry> apps)
    {
        if (apps.Count == 0) return;
        foreach (var a in apps)
        {
            // Every per-app cache is cleared along with the entry, so a later app with the same
            // key starts fresh.
            Apps.Remove(a);
            _appIndex.Remove(a.Key);
            _repair.Remove(a.Key);
            _snoozed.Remove(a.Key);
            _unrulableWarned.Remove(a.Key);
            Store.DeleteApp(a.Key);
        }
        // Remove the rules too: while outbound is blocked an orphan rule would
        // keep a deleted path in effect forever.
        var changes = apps.Where(a => FirewallService.IsSafeProgramPath(a.Path)).Select(a => (a.Path, (bool?)null)).ToList();
        if (changes.Count > 0) _ = RuleWrite(() => FirewallService.ApplyBatch(changes));
    }

    // A netsh rule can become inactive when its program file is deleted and
    // restored (an updater, or tampering). Re-apply the
    // allow rule the user actually chose, with a per-app cooldown so a rule
    // that keeps failing is not rewritten for every blocked connection.
    private void TryRepairAllowRule(AppEntry app)
    {
        var now = DateTime.Now;
        var r = _repair.GetValueOrDefault(app.Key);
        // A key without an entry gets the default tuple, so its first repair runs at once.
        if (now < r.Settle) return;
        // Six quiet hours reset the escalation, so a reinstalled program
        // gets the normal 30-second cadence again.
        int attempt = (now - r.WindowStart).TotalHours > 6 ? 1 : r.Attempt + 1;
        // Backoff doubles from 30 s and is capped at one hour. Attempts 1, 2, 3 and 4 wait 30, 60,
        // 120 and 240 s. Attempt 8 would be 3840 s, so it is clamped to 3600. The inner Min holds
        // the exponent at 10, so Pow stays small however high the count climbs.
        var wait = TimeSpan.FromSeconds(Math.Min(30 * Math.Pow(2, Math.Min(attempt - 1, 10)), 3600));
        // The cooldown is charged before the rulable check below. An app without a program file is
        // therefore throttled as well, not re-checked on every blocked connection.
        _repair[app.Key] = (now + wait, attempt, now);
        // Equality, not >=, so the warning appears once per escalation run and comes back only
        // after a six-hour reset.
        if (attempt == 4)
            AddAlert(AlertKind.Info, $"{app.Name} is allowed but Windows still blocks it",
                "NetConnector rewrote its allow rule several times. Another firewall rule or program is probably blocking it. NetConnector keeps retrying, less often.", app);
        if (!IsRulable(app.Path)) return;
        var path = app.Path;
        _ = RuleWrite(() => FirewallService.Allow(path));
    }

    /// <summary>
    /// The prompt and any snooze are cleared first, even when no rule can be written. With remember
    /// false, nothing else happens.
    /// </summary>
    public void Decide(AppEntry app, bool allow, bool remember = true)
    {
        var req = AskQueue.FirstOrDefault(q => q.App == app);
        if (req != null) AskQueue.Remove(req);
        _snoozed.Remove(app.Key);
        if (!IsRulable(app.Path))
        {
            AddAlert(AlertKind.Info, "No rule possible for " + app.Name, $"Windows Firewall rules need an existing program file; {app.Path} is not one.", app);
            return;
        }
        if (remember)
        {
            // State and store change at once. The rule itself is written later under the rule
            // lock.
            app.State = allow ? FirewallState.Allowed : FirewallState.Blocked;
            Store.UpsertApp(app);
            var path = app.Path;
            // Give the repair guard a head start: netsh takes ~1-2 s, during
            // which a blocked connection can already arrive.
            _repair[app.Key] = (DateTime.Now.AddSeconds(30), 0, default);
            _ = RuleWrite(() => { if (allow) FirewallService.Allow(path); else FirewallService.Block(path); });
            AddAlert(allow ? AlertKind.Allowed : AlertKind.Blocked, $"{app.Name} {(allow ? "allowed" : "blocked")}", app.Path, app);
        }
    }

    /// <summary>
    /// Snoozes for SnoozeTime. Blocked connections within that time show no prompt.
    /// </summary>
    public void Later(AskRequest req) { AskQueue.Remove(req); _snoozed[req.App.Key] = DateTime.Now + SnoozeTime; }

    /// <summary>
    /// Iterates a copy because Decide removes each request from AskQueue.
    /// </summary>
    public void DecideAllPending(bool allow) { foreach (var q in AskQueue.ToList()) Decide(q.App, allow); }

    // Reconciles Windows Firewall with NetConnector's decisions and imports
    // existing rules for apps that have not been decided yet.
    public async Task SyncRules()
    {
        await _ruleLock.WaitAsync();
        try
        {
            // Taken before ReadRules, so any decision made after this instant counts as newer than
            // the rule snapshot.
            var snapshotAt = DateTime.UtcNow;
            var existing = FirewallService.ReadRules();
            // Decisions are read on the UI thread, which owns Apps.
            var wanted = await _ui.InvokeAsync(() => Apps.Where(a => a.State != FirewallState.Ask && IsRulable(a.Path)).Select(a => (a.Path, Allow: a.State == FirewallState.Allowed)).ToList());
            // Only missing or contradicting rules are written. A rule for a path that is still Ask
            // here is left in place and imported below.
            var changes = wanted.Where(d => !existing.TryGetValue(d.Path, out var a) || a != d.Allow)
                                .Select(d => (d.Path, (bool?)d.Allow)).ToList();
            // netsh -f silently drops a whole batch that contains one bad path
            // (or a huge rule set), so every rule in it stayed missing. Verify
            // afterwards and write the stragglers one by one.
            int fixedOneByOne = 0;
            if (changes.Count > 0)
            {
                FirewallService.ApplyBatch(changes);
                var current = FirewallService.ReadRules();
                foreach (var (path, allow) in changes)
                {
                    // A path counts as done only when the re-read shows its rule in the wanted
                    // direction.
                    if (current.TryGetValue(path, out var a) && a == allow) continue;
                    if (allow == true) FirewallService.Allow(path); else FirewallService.Block(path);
                    fixedOneByOne++;
                }
            }
            await _ui.InvokeAsync(() =>
            {
                // Import only paths this app has never decided. A user decision
                // newer than the snapshot must not be rewritten to match old rules.
                foreach (var (path, allow) in existing)
                {
                    // Silent, so paths imported from existing rules raise no new-app or
                    // new-version alert.
                    var app = GetOrCreateApp(path, 0, silent: true);
                    // Only undecided apps whose state last changed before the rules were read are
                    // imported. A choice made during the sync wins over the older rule.
                    if (app.State == FirewallState.Ask && app.StateChangedAt < snapshotAt)
                    {
                        app.State = allow ? FirewallState.Allowed : FirewallState.Blocked;
                        Store.UpsertApp(app);
                    }
                }
                if (changes.Count > 0)
                    AddAlert(AlertKind.Info, $"Firewall rules updated ({changes.Count})",
                        $"{changes.Count} rules written so Windows Firewall matches your decisions" + (fixedOneByOne > 0 ? $" ({fixedOneByOne} needed a retry)" : "") + ".");
            });
        }
        catch { /* firewall unavailable; retry on the next change */ }
        finally { _ruleLock.Release(); }
    }

    // Turns Ask to Connect on at start-up: the very first time, after a
    // remembered resume, or again when it was on before NetConnector closed.
    public bool TurnOnAskByDefault()
    {
        // Never turns on while another firewall is active, while the question dialog is open, or
        // without an active account.
        if (_askMode || _askDialogOpen || OtherFirewallActive) return false;
        if (!AccountService.Current.IsActive) return false;
        var saved = Store.GetSetting("askMode");
        // There are three start-up paths: no stored choice at all, a remembered resume, or a
        // stored True. Only the first two mark known apps allowed and clear the resume flag.
        bool firstTime = saved == null;
        bool resume = Store.GetSetting("askResume") == "True";
        if (!firstTime && !resume)
        {
            // Any stored value other than True leaves blocking off.
            if (saved != "True") return false;
            EnsureSystemEssentials();
            CommitAskMode(true);
            AddAlert(AlertKind.Info, "Ask to Connect is back on", "It was off only while NetConnector was closed. New apps ask once before they connect.");
            return true;
        }
        Store.SetSetting("askResume", "False");
        int seen = MarkAllKnownAllowed();
        EnsureSystemEssentials();
        CommitAskMode(true);
        AddAlert(AlertKind.Info, "Ask to Connect is on",
            (seen > 0 ? $"The {seen} apps NetConnector had already seen are allowed. " : "") +
            "From now on, a new app asks once before it connects. To allow everything and block only what you pick, switch to Click to Block at the top.");
        return true;
    }

    private int MarkAllKnownAllowed()
    {
        int n = 0;
        foreach (var a in Apps)
            if (a.State == FirewallState.Ask && IsRulable(a.Path))
            {
                a.State = FirewallState.Allowed;
                Store.UpsertApp(a);
                n++;
            }
        return n;
    }

    // Keeps the Windows network stack and NetConnector itself allowed while blocking is on.
    private void EnsureSystemEssentials()
    {
        foreach (var path in SystemEssentials)
        {
            if (!IsRulable(path)) continue;
            var app = GetOrCreateApp(path, path == "System" ? 4 : 0, silent: true);
            if (app.State == FirewallState.Ask)
            {
                app.State = FirewallState.Allowed;
                Store.UpsertApp(app);
            }
        }
    }

    public void AllowAllKnown()
    {
        int n = MarkAllKnownAllowed();
        EnsureSystemEssentials();
        AddAlert(AlertKind.Info, $"{n} more apps allowed", "Every app NetConnector has seen is now allowed. Only apps it has not seen before will be asked.");
        _ = Task.Run(SyncRules);
    }

    public void ResetRule(AppEntry app)
    {
        _repair.Remove(app.Key);
        _snoozed.Remove(app.Key);
        _unrulableWarned.Remove(app.Key);
        app.State = FirewallState.Ask;
        Store.UpsertApp(app);
        var path = app.Path;
        _ = RuleWrite(() => FirewallService.Remove(path));
    }

    public void RemoveApp(AppEntry app)
    {
        // ResetRule clears the caches and queues the rule removal before the entry leaves the
        // list.
        ResetRule(app);
        Apps.Remove(app);
        _appIndex.Remove(app.Key);
        Store.DeleteApp(app.Key);
    }

    // One batched netsh call instead of one per rule, and never on the render thread.
    public void ClearAllRules()
    {
        // States are reset first, so a later sync has nothing to re-add except the essentials.
        foreach (var a in Apps) if (a.State != FirewallState.Ask) { a.State = FirewallState.Ask; Store.UpsertApp(a); }
        _repair.Clear();
        _snoozed.Clear();
        var removal = RuleWrite(FirewallService.RemoveAllRules);
        // With blocking on, the essentials are allowed again and synced after the removal, or the
        // network stack would be cut off.
        if (AskMode) { EnsureSystemEssentials(); _ = Task.Run(async () => { await removal; await SyncRules(); }); }
    }

    public void AddAlert(AlertKind kind, string title, string? message, AppEntry? app = null)
    {
        // Info alerts are recorded even with alerts turned off.
        if (!AlertsEnabled && kind != AlertKind.Info) return;
        var a = new AlertEntry { Kind = kind, Title = title, Message = message, AppKey = app?.Key, Icon = app?.Icon };
        Alerts.Insert(0, a);
        while (Alerts.Count > 1000) Alerts.RemoveAt(Alerts.Count - 1);
        Store.AddAlert(a);
        UnreadAlerts++;
        AlertRaised?.Invoke(a);
    }

    public void ClearAlerts() { Alerts.Clear(); Store.ClearAlerts(); UnreadAlerts = 0; }

    public string? HostNameFor(string addr) => _hostNames.GetValueOrDefault(addr);

    private async Task DeviceLoop()
    {
        // First scan 5 s after start, then every two minutes, including after a failed scan.
        await Task.Delay(5000);
        while (true)
        {
            try
            {
                var found = await DeviceScanner.ScanAsync();
                var now = DateTime.Now;
                await _ui.BeginInvoke(() =>
                {
                    foreach (var (ip, mac) in found)
                    {
                        // Devices are matched by MAC address, so a new IP does not create a second
                        // entry.
                        var known = Devices.FirstOrDefault(x => x.Mac == mac);
                        if (known == null)
                        {
                            known = new DeviceEntry { Ip = ip, Mac = mac };
                            Devices.Add(known);
                            AddAlert(AlertKind.NewDevice, "New device on the network", $"{ip}  ({mac})");
                            _ = Task.Run(async () =>
                            {
                                var h = await DeviceScanner.ResolveAsync(ip);
                                if (h != null) await _ui.BeginInvoke(() => { known.HostName = h; Store.UpsertDevice(known); });
                            });
                        }
                        known.LastSeen = now;
                        // Every device seen in this scan is written back with its new LastSeen.
                        Store.UpsertDevice(known);
                    }
                    // Raised for all devices, seen or not, so each one's online state refreshes
                    // after every scan.
                    foreach (var d in Devices) d.RaiseOnline();
                });
            }
            catch { /* a failed subnet scan is retried in two minutes */ }
            await Task.Delay(TimeSpan.FromMinutes(2));
        }
    }

    public AppEntry? FindApp(string? key) => key == null ? null : _appIndex.GetValueOrDefault(key);

    public void Dispose()
    {
        // Flushed synchronously before the store is disposed.
        FlushUsage(true);
        Monitor.Dispose();
        Blocked.Dispose();
        Store.Dispose();
    }
}
