/*
 * Drives the settings page: it shows the traffic monitor, blocked-connection watcher and update
 * status, keeps the start-with-Windows checkbox in step with AutoStart, and runs the
 * confirm-then-act buttons for rules, usage history and alerts. Update text is rebuilt by
 * ShowUpdate whenever the shared updater raises Changed while the view is loaded. The _loading
 * flag marks checkbox changes made by code, so StartWithWindows_Changed ignores them and only
 * reacts to the user.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Belvozo.Services;

namespace Belvozo.Views;

public partial class SettingsView : UserControl, IRefreshable
{
    /// <summary>
    /// True only while code itself sets StartWithWindows.IsChecked; StartWithWindows_Changed
    /// returns at once while it is set.
    /// </summary>
    private bool _loading;

    public SettingsView()
    {
        InitializeComponent();
        DataContext = AppState.Current;
        DbPath.Text = "Database: " + AppState.Current.Store.DbPath;
        AboutText.Text = $"NetConnector {Updater.CurrentVersion} — per-app network monitor and ask-to-connect firewall for Windows. "
                       + "Built on ETW, Windows Filtering Platform auditing and Windows Firewall.";

        var updates = ((App)Application.Current).Updates;
        // One delegate instance is kept so Unloaded can remove exactly what Loaded added;
        // BeginInvoke queues ShowUpdate onto this view's UI thread whichever thread raises
        // Changed.
        Action changed = () => Dispatcher.BeginInvoke(new Action(ShowUpdate));
        Loaded += (_, _) =>
        {
            // Subscribing here rather than in the constructor pairs each Loaded with an Unloaded,
            // so repeated loading never stacks handlers.
            updates.Changed += changed;
            ShowUpdate();
        };
        Unloaded += (_, _) => updates.Changed -= changed;
        Refresh();
    }

    private void ShowUpdate()
    {
        var updates = ((App)Application.Current).Updates;
        var rel = updates.Available;

        // Busy is checked first: with no release known yet it is still checking, and with a
        // release known it is downloading it.
        if (updates.Busy)
        {
            UpdateStatus.Text = rel == null ? "Checking for updates…" : $"Downloading NetConnector {rel.Version}…";
        }
        else if (rel != null)
        {
            UpdateStatus.Text = $"NetConnector {rel.Version} is available. You have {Updater.CurrentVersion}.";
        }
        else if (updates.LastError != null)
        {
            UpdateStatus.Text = $"Version {Updater.CurrentVersion}. Couldn't check for updates: {updates.LastError}";
        }
        else if (updates.LastChecked != null)
        {
            UpdateStatus.Text = $"Version {Updater.CurrentVersion}. NetConnector is up to date (checked {updates.LastChecked:t}).";
        }
        else
        {
            UpdateStatus.Text = $"Version {Updater.CurrentVersion}.";
        }

        UpdateNotes.Text = rel?.Notes ?? "";
        UpdateNotes.Visibility = string.IsNullOrWhiteSpace(rel?.Notes) ? Visibility.Collapsed : Visibility.Visible;
        InstallUpdate.Visibility = rel != null ? Visibility.Visible : Visibility.Collapsed;
        // Both buttons stay disabled while the updater is busy, so no second check or install can
        // start.
        InstallUpdate.IsEnabled = CheckUpdate.IsEnabled = !updates.Busy;
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Disabled before the await so repeated clicks can't start overlapping checks; ShowUpdate
        // turns it back on once Busy is false.
        CheckUpdate.IsEnabled = false;
        UpdateStatus.Text = "Checking for updates…";
        await ((App)Application.Current).Updates.CheckAsync();
        ShowUpdate();
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
        => await ((App)Application.Current).InstallUpdateAsync();

    public async void Refresh()
    {
        var state = AppState.Current;
        MonitorStatus.Text = "Traffic monitor: " + state.MonitorStatus;
        WatcherStatus.Text = "Blocked-connection watcher: " + (state.Blocked.StartupError == null
            ? "active (Security log 5157)"
            : "failed — " + state.Blocked.StartupError);

        bool enabled;
        // AutoStart.IsEnabled runs off the UI thread; if it throws, the checkbox keeps its current
        // state and the rest is skipped.
        try { enabled = await Task.Run(AutoStart.IsEnabled); }
        catch { return; }
        _loading = true;
        try { StartWithWindows.IsChecked = enabled; }
        finally { _loading = false; }
    }

    private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        if (StartWithWindows.IsChecked == true)
        {
            // When enabling fails, the user is told and the checkbox is unchecked again under
            // _loading, so this handler isn't re-entered.
            if (!AutoStart.Enable())
            {
                MacAlert.Show(null, "Could not start NetConnector with Windows",
                    "The NetConnector service isn't installed. Install NetConnector with the installer from downloads.example and try again.");
                _loading = true;
                StartWithWindows.IsChecked = false;
                _loading = false;
            }
            return;
        }

        // Turning it off strands new apps at the Ask to Connect prompt after a restart.
        if (AppState.Current.AskMode &&
            MacAlert.ShowEx(null, "Turn off automatic start?",
                    "Ask to Connect is on. If NetConnector doesn't start with Windows, new apps stay blocked after a restart with nobody to ask you.",
                    0, "Turn Off", "Cancel") != 0)
        {
            _loading = true;
            StartWithWindows.IsChecked = true;
            _loading = false;
            return;
        }
        AutoStart.Disable();
    }

    private void ResetRules_Click(object sender, RoutedEventArgs e)
    {
        if (MacAlert.ShowEx(null, "Remove all NetConnector firewall rules?",
                "Apps will be asked again the next time they connect.", 0, "Remove", "Cancel") == 0)
            AppState.Current.ClearAllRules();
    }

    private void OpenWf_Click(object sender, RoutedEventArgs e)
    {
        // Starts mmc.exe from the system directory with the quoted full path of wf.msc, without
        // the shell.
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mmc.exe"),
            "\"" + Path.Combine(Environment.SystemDirectory, "wf.msc") + "\"") { UseShellExecute = false });
    }

    private void ClearUsage_Click(object sender, RoutedEventArgs e)
    {
        if (MacAlert.ShowEx(null, "Delete all usage history?", "This can't be undone.", 0, "Delete", "Cancel") == 0)
            AppState.Current.Store.ClearUsage();
    }

    private void ClearAlerts_Click(object sender, RoutedEventArgs e) => AppState.Current.ClearAlerts();

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Shows the folder that holds the database.
        MacAlert.Show(null, "NetConnector's data folder",
            Path.GetDirectoryName(AppState.Current.Store.DbPath)
            + "\n\nOnly administrators can change it, so other programs can't change your rules or history.");
    }
}
