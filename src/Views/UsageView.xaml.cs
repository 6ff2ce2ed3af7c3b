/*
 * Shows network usage per app, per host and per day for a chosen period, read from the store on a
 * background thread. Refresh fills the totals, the app list and the daily graph, then resets the
 * host list. Changing the period or the app selection triggers a reload. The two version counters
 * let only the latest load of each kind update the view.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Belvozo.Views;

public partial class UsageView : UserControl, IRefreshable
{
    private readonly Dictionary<string, string> _hostNames;
    /// <summary>
    /// Period tag from the checked radio button: "1" (today), "7", "30" or "month".
    /// </summary>
    private string _period = "1";
    /// <summary>
    /// Bumped by each Refresh; a load that finishes after a newer one has started is dropped.
    /// </summary>
    private int _refreshVersion;
    private int _hostsVersion;

    public UsageView()
    {
        InitializeComponent();
        _hostNames = AppState.Current.Store.LoadHostNames();
        Loaded += (_, _) => Refresh();
    }

    /// <summary>
    /// Both ends are midnight dates and inclusive, e.g. "7" gives today-6 through today, seven
    /// days.
    /// </summary>
    private (System.DateTime from, System.DateTime to) Range()
    {
        var today = System.DateTime.Today;
        return _period switch
        {
            "7"     => (today.AddDays(-6), today),
            "30"    => (today.AddDays(-29), today),
            "month" => (new System.DateTime(today.Year, today.Month, 1), today),
            _       => (today, today) // Today
        };
    }

    public async void Refresh()
    {
        var s = AppState.Current;
        var version = ++_refreshVersion;
        var (from, to) = Range();
        var period = _period;
        // For "Today" the graph covers 14 days ending today (to-13 through to), while the totals
        // and list still cover only today.
        var graphFrom = period == "1" ? to.AddDays(-13) : from;
        var load = Task.Run(() =>
            (s.Store.UsageByApp(from, to), s.Store.UsageByDay(graphFrom, to)));
        try
        {
            await load;
        }
        catch
        {
            return; // store busy — keep current view
        }
        if (version != _refreshVersion) return;
        var (apps, days) = load.Result;

        // Fold in the apps' pending usage for views that end today.
        var pending = new Dictionary<string, (long, long)>();
        // Pending usage belongs to today, so it is only added when the range ends today; all of an
        // app's pending entries are summed under the app's key.
        if (to == System.DateTime.Today)
            foreach (var app in s.Apps)
                foreach (var (k, (i, o)) in app.PendingUsage)
                {
                    var cur = pending.GetValueOrDefault(app.Key);
                    pending[app.Key] = (cur.Item1 + i, cur.Item2 + o);
                }
        var byApp = apps.ToDictionary(r => r.key, r => (r.bytesIn, r.bytesOut));
        // An app with only pending usage gains a new row here.
        foreach (var (k, (pi, po)) in pending)
        {
            var cur = byApp.GetValueOrDefault(k);
            byApp[k] = (cur.Item1 + pi, cur.Item2 + po);
        }

        var totalIn = byApp.Values.Sum(v => v.Item1);
        var totalOut = byApp.Values.Sum(v => v.Item2);
        TotalText.Text = Format.Bytes(totalIn + totalOut);
        InText.Text = Format.Bytes(totalIn);
        OutText.Text = Format.Bytes(totalOut);

        // Max(1, …) keeps Share finite when nothing was used; otherwise Share is each app's
        // fraction of the total, from 0 to 1.
        double total = System.Math.Max(1, totalIn + totalOut);
        var rows = byApp.OrderByDescending(kv => kv.Value.Item1 + kv.Value.Item2)
            .Select(kv =>
            {
                var app = s.FindApp(kv.Key);
                return new UsageRow
                {
                    Key = kv.Key,
                    Name = app?.Name ?? FallbackName(kv.Key),
                    Icon = app?.Icon,
                    BytesIn = kv.Value.Item1,
                    BytesOut = kv.Value.Item2,
                    Share = (kv.Value.Item1 + kv.Value.Item2) / total
                };
            }).ToList();
        AppList.ItemsSource = rows;

        // daily graph (Today shows the last two weeks for context)
        var byDay = days.ToDictionary(d => d.day, d => d);
        // For "30": 29 days back plus one gives 30 slots; on the first of a month "month" gives
        // one.
        var dayCount = (int)(to - from).TotalDays + 1;
        if (period == "1") { from = graphFrom; dayCount = 14; }
        var ins = new double[dayCount];
        var outs = new double[dayCount];
        for (var i = 0; i < dayCount; i++)
        {
            // Days with no stored row keep 0 in both arrays.
            var key = from.AddDays(i).ToString("yyyy-MM-dd");
            if (byDay.TryGetValue(key, out var d)) { ins[i] = d.bytesIn; outs[i] = d.bytesOut; }
        }
        DayGraph.SetData(ins, outs, System.TimeSpan.FromDays(dayCount));

        // The app list was replaced, so the host list goes back to all apps.
        LoadHosts(null);
    }

    /// <summary>
    /// "unknown" gets a label, a path shows its file name, and a key with no file name part is
    /// shown as it is.
    /// </summary>
    private static string FallbackName(string key) =>
        key == "unknown" ? "Unknown processes"
        : Path.GetFileName(key) is { Length: > 0 } file ? file
        : key;

    private async void LoadHosts(UsageRow? row)
    {
        var (from, to) = Range();
        var version = ++_hostsVersion;
        // A null row means hosts for all apps.
        HostTitle.Text = row == null ? "Hosts (all apps)" : "Hosts — " + row.Name;
        var key = row?.Key;
        var load = Task.Run(() => AppState.Current.Store.UsageByHost(from, to, key));
        try
        {
            await load;
        }
        catch
        {
            return; // store busy — keep current view
        }
        if (version != _hostsVersion) return;
        var hosts = load.Result;
        HostList.ItemsSource = hosts.Select(h => new UsageRow
        {
            Key = h.remote,
            Name = _hostNames.TryGetValue(h.remote, out var n) ? $"{n} ({h.remote})" : h.remote,
            BytesIn = h.bytesIn,
            BytesOut = h.bytesOut
        }).ToList();
    }

    private void Period_Checked(object sender, RoutedEventArgs e)
    {
        // The AppList check skips Checked events raised while InitializeComponent is still
        // building the view.
        if (sender is RadioButton rb && rb.Tag is string tag && AppList != null)
        {
            _period = tag;
            Refresh();
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Clearing the selection passes null, which shows hosts for all apps.
    /// </summary>
    private void AppList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        LoadHosts(AppList.SelectedItem as UsageRow);
}
