using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Belvozo.Services;
using Belvozo.Services.Account;
using Belvozo.Views;

namespace Belvozo;

public partial class App : Application
{
    private const string MutexName = "Belvozo.SingleInstance";
    private const string ExitEventName = "Belvozo.ExitRequest";

    // Held by the elevated instance for its whole life.
    private static Mutex? _single;
    private bool _ownsMutex;
    private EventWaitHandle? _exitEvent;
    private RegisteredWaitHandle? _exitWait;
    private bool _exiting;
    private string? _announcedUpdate;

    public AppState State { get; private set; } = null!;
    public AccountService Account { get; private set; } = null!;

    /// <summary>Background updater.</summary>
    public Updater Updates { get; } = new Updater();
    public MainWindow MainWin { get; private set; } = null!;
    private AccountWindow? _accountWin;
    private bool _wasActive;
    private TrayIcon _tray = null!;
    private AskWindow? _ask;
    private MiniWindow? _mini;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Installer uninstall step: undo what the app set up, then quit.
        if (e.Args.Contains("--uninstall-cleanup"))
        {
            // Each step has its own try so one failure does not skip the remaining cleanup.
            try { FirewallService.SetBlockOutbound(false); } catch { }
            try { FirewallService.RemoveAllRules(); } catch { }
            try { AutoStart.RemoveAllLegacyTasks(); } catch { }
            try { BlockedWatcher.DisableAudit(); } catch { }
            try { LegacyMigration.RemoveLeftovers(); } catch { }
            Shutdown();
            return;
        }

        // Installer/updater hand-off: migrate the legacy "open at login" tasks
        // for <sid>, then quit.
        if (e.Args.Length >= 2 && e.Args[0] == "--install-user")
        {
            // Only act for a real user SID.
            if (Elevation.IsUserSid(e.Args[1]))
                try { AutoStart.MigrateLegacyTasks(e.Args[1]); } catch { }
            Shutdown();
            return;
        }

        // Not elevated: hand over to an elevated instance and quit.
        if (!Elevation.IsElevated())
        {
            // Checked before the single-instance mutex, so a non-elevated launch never takes it.
            Elevation.HandOver(e.Args);
            Shutdown();
            return;
        }

        if (!TakeOverSingleInstance())
        {
            MacAlert.Show(null, "NetConnector is already running",
                "It did not respond. Quit it from the tray icon and try again.");
            Shutdown();
            return;
        }

        string db;
        // The data folder must exist before anything below reads settings or the store.
        try { db = DataDir.InitCurrentUser(); }
        catch (Exception ex)
        {
            MacAlert.Show(null, "NetConnector can't open its data folder", ex.Message);
            Shutdown();
            return;
        }
        DataDir.MigrateFromLocal(db);

        DispatcherUnhandledException += (_, ex) =>
        {
            // Marking the exception handled stops WPF from ending the process. Exceptions from the
            // async void handlers here also arrive this way when raised on the UI thread.
            ex.Handled = true;   // keep the app running
            ReportError(ex.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            CrashLog.Write("fatal: " + ex.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            CrashLog.Write("background: " + ex.Exception);
            ex.SetObserved();   // keep the monitor timer and everything else going
        };

        // Sign-out / reboot: shut down cleanly.
        SessionEnding += (_, _) => ExitApp();

        LegacyMigration.MigrateData();

        Account = new AccountService(Dispatcher);
        Account.StateChanged += OnAccountStateChanged;
        Account.TermsNeeded += () => Dispatcher.BeginInvoke(new Action(AskToAcceptTerms));
        Account.ExpiryChanged += NotifyExpiry;
        // Baseline for OnAccountStateChanged, which reacts only when this value changes.
        _wasActive = Account.IsActive;

        State = new AppState(Dispatcher);
        State.AskRequested += OnAskRequested;
        State.Start();

        // Legacy leftovers are removed once the first sync has finished.
        _ = State.InitialSync.ContinueWith(_ => LegacyMigration.RemoveLeftovers(), TaskScheduler.Default);

        // Started by the updater: confirm the version that landed so a failed
        // install is visible instead of a silent success message.
        var updatedIndex = Array.IndexOf(e.Args, "--updated");
        if (updatedIndex >= 0)
        {
            // The version is the argument after --updated unless it is another switch. "--updated
            // --minimized" yields null, which counts as a successful update below.
            string? expected = updatedIndex + 1 < e.Args.Length && !e.Args[updatedIndex + 1].StartsWith("--")
                ? e.Args[updatedIndex + 1] : null;
            if (expected is null || expected == Updater.CurrentVersion)
                State.AddAlert(AlertKind.Info, "NetConnector updated to " + Updater.CurrentVersion,
                    "Your rules, settings and history were kept.");
            else
                State.AddAlert(AlertKind.Info, "NetConnector " + expected + " could not be installed",
                    "NetConnector " + Updater.CurrentVersion + " is still running and nothing was changed. "
                    + "Try Install Update in Settings again later, or download the installer from downloads.example.");
        }

        // Migrate any legacy "open at login" tasks of the signed-in user. Fire-and-forget.
        _ = Task.Run(() =>
        {
            if (AutoStart.CurrentUserSid() is { } sid)
                AutoStart.MigrateLegacyTasks(sid);
        });

        // Check for updates in the background and announce new releases.
        Updates.Changed += () => Dispatcher.BeginInvoke(new Action(AnnounceUpdate));
        Updates.StartBackgroundChecks();

        MainWin = new MainWindow();
        _tray = new TrayIcon(this);

        bool startMinimized = e.Args.Contains("--minimized");
        // Not awaited, and OnStartup returns while the account check is still running.
        _ = StartAccountAsync(startMinimized);

        if (e.Args.Contains("--test-popup"))   // hidden debug switch: preview the ask window
        {
            var app = State.GetOrCreateApp(Environment.ProcessPath, Environment.ProcessId, true);
            // Added to the queue first, because the ask window shows queued requests.
            var req = new AskRequest { App = app, RemoteAddress = "93.184.216.34", RemotePort = 443, Protocol = "TCP" };
            State.AskQueue.Add(req);
            OnAskRequested(req);
        }
    }

    /// <summary>Only one instance is allowed; a new launch takes over from the old one.</summary>
    private bool TakeOverSingleInstance()
    {
        // initiallyOwned is true, so owned reports whether this process now holds the mutex; false
        // means another process created it first. The static field keeps the mutex alive for the
        // process lifetime.
        _single = new Mutex(true, MutexName, out bool owned);
        _ownsMutex = owned;

        if (!owned)
        {
            // Ask the old instance to quit, then claim the mutex once it lets go.
            try
            {
                // Signals the exit event of the running instance, whose registered wait then runs
                // ExitApp. If nobody created it, opening fails and the catch below swallows it.
                using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
                ev.Set();
            }
            catch { /* no previous instance listening */ }

            // Gives the old instance up to 10 seconds to quit and release the mutex. An abandoned
            // mutex is still acquired by this wait, so it counts as owned.
            try { _ownsMutex = _single.WaitOne(10000); }
            catch (AbandonedMutexException) { _ownsMutex = true; }   // the old one died mid-run

            if (!_ownsMutex)
            {
                // Ten seconds and no takeover. If another NetConnector process is still
                // running, back off; otherwise the mutex is held by something else and
                // starting is fine.
                if (OtherInstanceRunning())
                    return false;
                CrashLog.Write("single-instance mutex is held by a non-NetConnector process; starting anyway");
            }
        }

        // Listen for the next launch. Full control for SYSTEM and administrators.
        var acl = new EventWaitHandleSecurity();
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            acl.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(sid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));

        // A closing previous instance can still hold the event for a moment
        // after the mutex moves on.
        for (int i = 0; i < 10; i++)
        {
            EventWaitHandle ev;
            bool created;
            // Created is false when the name already exists, which means an earlier instance still
            // holds it. Up to 10 tries, 300 ms apart, wait about 3 seconds in all.
            try { ev = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, ExitEventName, out created, acl); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException)
            { Thread.Sleep(300); continue; }

            if (created)
            {
                _exitEvent = ev;
                // The callback runs on a thread-pool thread, so ExitApp is marshalled to the UI
                // dispatcher. Timeout -1 waits forever, and executeOnlyOnce fires it a single
                // time.
                _exitWait = ThreadPool.RegisterWaitForSingleObject(_exitEvent,
                    (_, _) => Dispatcher.BeginInvoke(new Action(ExitApp)), null, -1, true);
                return true;
            }
            ev.Dispose();
            Thread.Sleep(300);
        }
        // Start anyway; only the exit request from a later launch won't reach this instance.
        CrashLog.Write("exit-request event is held by another process; upgrades will not be able to close this instance");
        // Returns true here even without the event, so startup continues.
        return true;
    }

    private static bool OtherInstanceRunning()
    {
        try
        {
            // Matches other processes by this executable's file name and skips the own process ID.
            string name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "NetConnector");
            int me = Environment.ProcessId;
            foreach (var p in Process.GetProcessesByName(name))
                using (p) if (p.Id != me) return true;
            return false;
        }
        catch { return true; }   // can't tell: assume another instance is running
    }

    /// <summary>
    /// MinValue makes the first error always show a dialog.
    /// </summary>
    private DateTime _lastErrorDialog = DateTime.MinValue;

    /// <summary>Log every failure; tell the user at most once a minute.</summary>
    private void ReportError(Exception? ex)
    {
        CrashLog.Write("ui: " + ex);
        // Errors within 60 seconds of the last dialog are only logged.
        if ((DateTime.Now - _lastErrorDialog).TotalSeconds < 60) return;
        _lastErrorDialog = DateTime.Now;
        try
        {
            MessageBox.Show("NetConnector hit an error and kept running.\n\n" + ex!.Message + "\n\nDetails: " + CrashLog.LogPath,
                "NetConnector error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch { }
    }

    /// <summary>One ask window at a time; new connections queue while it is open.</summary>
    private void OnAskRequested(AskRequest req)
    {
        if (_ask is null)
        {
            var w = new AskWindow();
            // ReferenceEquals keeps a late Closed event of an older window from clearing a newer
            // one.
            w.Closed += (_, _) => { if (ReferenceEquals(_ask, w)) _ask = null; };
            _ask = w;
            w.Show();
        }
        else if (_ask.IsLoaded)
            _ask.Refresh();
    }

    /// <summary>Show the pending popup.</summary>
    public void ShowAsk()
    {
        // With an empty queue there is nothing to show, and AskQueue[0] would throw.
        if (AppState.Current.AskQueue.Count == 0) return;
        if (_ask is null) OnAskRequested(AppState.Current.AskQueue[0]);
        else _ask.Activate();
    }

    /// <summary>First thing through after start. <paramref name="startMinimized"/> is
    /// true when NetConnector was started with --minimized, so the main window stays hidden.</summary>
    private async Task StartAccountAsync(bool startMinimized)
    {
        // A cached "active" turns Ask to Connect on right away; the server
        // check then runs to confirm it.
        if (Account.IsActive)
        {
            if (!startMinimized) MainWin?.Show();
            NotifyExpiry();
            State.TurnOnAskByDefault();
            await Account.RefreshAsync(silent: false);
            return;
        }
        // Not active on disk: give the server one short chance to confirm it.
        if (Account.IsSignedIn)
            await Task.WhenAny(Account.RefreshAsync(false), Task.Delay(TimeSpan.FromSeconds(10)));
        if (Account.IsActive)
        {
            if (!startMinimized) MainWin?.Show();
            State.TurnOnAskByDefault();
            return;
        }

        await ReleaseBlockingAsync();
        ShowAccountWindow();
    }

    /// <summary>Stop blocking new connections when the subscription is not active, and
    /// remember to turn Ask to Connect back on later.</summary>
    private async Task ReleaseBlockingAsync()
    {
        // With Ask to Connect already off there is nothing to release, and no resume is recorded.
        if (!State.AskMode) return;
        // Must run before TurnOffAskAsync while AskMode is still on, so there is something to
        // remember.
        State.RememberAskForResume();
        await State.TurnOffAskAsync(false);
        State.AddAlert(AlertKind.Info, "Ask to Connect turned off",
            "Your NetConnector subscription is not active, so outbound connections are allowed again. "
            + "It turns back on when your subscription is active.");
    }

    /// <summary>Reacts when sign-in or the server check flips the Active flag.</summary>
    private async void OnAccountStateChanged()
    {
        bool active = Account.IsActive;
        // StateChanged can fire without a change of the Active flag. Comparing with the last seen
        // value reacts only to real flips.
        if (active == _wasActive) return;
        _wasActive = active;

        if (active)
        {
            ShowMain();
            State.TurnOnAskByDefault();
        }
        else
        {
            // Lapsed / deactivated while running: stop blocking and hide the main window.
            await ReleaseBlockingAsync();
            MainWin?.Hide();
            ShowAccountWindow();
        }
    }

    public void ShowAccountWindow()
    {
        if (_accountWin is not null)
        {
            _accountWin.ShowForState();
            if (_accountWin.WindowState == WindowState.Minimized) _accountWin.WindowState = WindowState.Normal;
            _accountWin.Activate();
            return;
        }
        // Already active: show the account page in the main window instead.
        if (Account.IsActive)
        {
            ShowMain();
            MainWin?.ShowAccountPage();
            return;
        }
        var w = new AccountWindow();
        w.Closed += (_, _) => { if (ReferenceEquals(_accountWin, w)) _accountWin = null; };
        _accountWin = w;
        w.Show();
        w.Activate();
    }

    // ---------- Subscription expiry / renewal alerts ----------

    /// <summary>Tell the user about the current expiry notice, once per stage.</summary>
    private void NotifyExpiry()
    {
        var n = Account.Expiry;
        // ExpiryChanged is subscribed before State is created in OnStartup, so State can still be
        // null here.
        if (n is null || State is null) return;

        // One alert per notice and stage; payment and offline notices once per day.
        string stage = n.Kind is "payment" or "offline" ? DateTime.Today.ToString("yyyyMMdd") : n.DaysLeft <= 1 ? "1" : "3";
        string key = n.Key + ":" + stage;
        var seen = (State.Store.GetSetting("expiryWarned") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (seen.Contains(key)) return;
        seen.Add(key);
        // Keeps only the 20 newest keys in the setting. With 21 keys, the oldest one is dropped.
        if (seen.Count > 20) seen.RemoveRange(0, seen.Count - 20);
        State.Store.SetSetting("expiryWarned", string.Join('|', seen));

        _tray?.Notify(n.Title, n.Message);
        // Also in the history, because a balloon that has already closed looks like it never happened.
        State.AddAlert(AlertKind.Info, n.Title, n.Message);
    }

    public async void HandleExpiryAction()
    {
        var n = Account.Expiry;
        if (n is null) return;
        try
        {
            switch (n.Kind)
            {
                case "trial": ShowSubscribe(); break;
                case "offline":                         // offline grace running out
                    await Account.RefreshAsync(silent: true);
                    // Still offline after the refresh, so the user gets told instead of seeing
                    // nothing happen.
                    if (Account.Expiry?.Kind == "offline")
                        MacAlert.Show(null, "Still can't reach the NetConnector server",
                            "Check your internet connection and try again.");
                    break;
                default: await Account.OpenManageSubscriptionAsync(); break;   // expired / at risk
            }
        }
        catch (ApiException ex) { MacAlert.Show(null, "NetConnector", ex.Message); }
    }

    /// <summary>Open the account window in subscribe-only mode.</summary>
    public void ShowSubscribe()
    {
        // An inactive account goes through the normal account window rather than subscribe-only
        // mode.
        if (!Account.IsActive)
        {
            ShowAccountWindow();
            return;
        }
        // Any open account window is replaced, so only one exists at a time.
        _accountWin?.Close();
        var w = new AccountWindow(upgrade: true);
        w.Closed += (_, _) => { if (ReferenceEquals(_accountWin, w)) _accountWin = null; };
        _accountWin = w;
        w.Show();
        w.Activate();
    }

    private async void AskToAcceptTerms()
    {
        int choice;
        while (true)
        {
            // The return value is the index of the chosen button: 0 Agree, 1 Read Agreement, 2 Not
            // Now.
            choice = MacAlert.Show(null, "The NetConnector License Agreement has changed",
                "Please read and agree to the updated agreement to keep using Belvozo.",
                "Agree", "Read Agreement", "Not Now");
            if (choice != 1) break;
            AccountService.OpenUrl(LicenseKeys.TermsUrl);   // then ask again
        }
        // Anything but Agree leaves the terms unaccepted.
        if (choice != 0) return;
        try { await Account.AcceptTermsAsync(); }
        catch (Exception ex) { MacAlert.Show(null, "Could not save your agreement", ex.Message); }
    }

    /// <summary>Bring the main window forward.</summary>
    public void ShowMain()
    {
        if (MainWin is null)
            return;
        // An inactive account gets the account window instead.
        if (!Account.IsActive) { ShowAccountWindow(); return; }
        MainWin.Show();
        if (MainWin.WindowState == WindowState.Minimized) MainWin.WindowState = WindowState.Normal;
        MainWin.Activate();
    }

    /// <summary>Show or hide the small Ask to Connect window.</summary>
    public void ToggleMini()
    {
        // The Closed handler also clears _mini, so a window the user closed is recreated on the
        // next toggle.
        if (_mini is { IsLoaded: true })
        {
            _mini.Close();
            _mini = null;
        }
        else
        {
            _mini = new MiniWindow();
            _mini.Closed += (_, _) => _mini = null;
            _mini.Show();
        }
    }

    // ---------- Quit ----------

    /// <summary>Quit, first asking what to do with Ask to Connect if it is on.</summary>
    public async Task ConfirmExitAsync()
    {
        // Once ExitApp has started, a second quit request is ignored.
        if (_exiting) return;
        // Quitting shouldn't silently leave the machine blocking. If Ask to Connect is on, ask what to do with it.
        if (State.AskMode)
        {
            int c = MacAlert.Show(null, "Turn off Ask to Connect before quitting?",
                "While NetConnector is not running, new apps are blocked and nobody is asked.\n\n"
                + "Either way, Ask to Connect turns back on the next time NetConnector starts.",
                "Turn Off and Quit", "Quit and Keep Blocking", "Cancel");
            if (c == 2) return;                       // Cancel: stay open
            if (c == 0) await State.TurnOffAskAsync(true);   // Turn Off and Quit
                                                      // 1 = keep blocking
        }
        ExitApp();
    }

    public void ExitApp()
    {
        // Reached from the menu, the exit event, SessionEnding and the updater, so a second call
        // must do nothing.
        if (_exiting) return;
        _exiting = true;

        try { _accountWin?.Close(); } catch { }
        try { _tray?.Dispose(); } catch { }
        try { State?.Dispose(); } catch { }
        // Unregisters the wait before the event it watches is disposed.
        try { _exitWait?.Unregister(null); } catch { }
        try { _exitEvent?.Dispose(); } catch { }
        // ReleaseMutex throws when the caller does not own the mutex. It is released only after
        // State is disposed, so a launch waiting in TakeOverSingleInstance starts only once this
        // instance has shut its work down.
        try { if (_ownsMutex) _single?.ReleaseMutex(); } catch { }
        try { _single?.Dispose(); } catch { }
        Shutdown();
    }

    public bool IsExiting => _exiting;

    /// <summary>One alert per available release.</summary>
    private void AnnounceUpdate()
    {
        var r = Updates.Available;
        // Changed can fire repeatedly for the same release, and each version gets one alert.
        if (r is null || r.Version == _announcedUpdate) return;
        _announcedUpdate = r.Version;
        State.AddAlert(AlertKind.Info, "NetConnector " + r.Version + " is available",
            "Open Settings and click Install Update. Your rules and settings are kept.");
    }

    /// <summary>Install button. Once the installer has started this process quits;
    /// otherwise the error is shown.</summary>
    public async Task InstallUpdateAsync()
    {
        // True means the installer is running, and this process must exit so its files can be
        // replaced.
        if (await Updates.DownloadAndStartInstallAsync())
        {
            // The installer has started; quit so it can replace the running program.
            ExitApp();
            return;
        }
        // A false result without LastError shows nothing.
        if (Updates.LastError is not null)
            MacAlert.Show(MainWin, "Couldn't install the update", Updates.LastError);
    }
}
