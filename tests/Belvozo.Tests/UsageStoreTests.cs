/*
 * Exercises UsageStore, a SQLite-backed store in a temp directory, over usage totals by app, day
 * and host, alerts, app records, maintenance and recovery from a corrupt file. xUnit creates a new
 * instance per test, so each test gets its own directory, and Dispose removes it. Dates are built
 * relative to today so the ranges hold whenever the tests run.
 */
using System.IO;
using Belvozo.Services;
using Xunit;

namespace Belvozo.Tests;

public sealed class UsageStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belvozo-store-").FullName;
    private static readonly DateTime Today = DateTime.Today;
    /// <summary>
    /// Day(n) is the yyyy-MM-dd date n days back, the day format the store is given.
    /// </summary>
    private static string Day(int back) => Today.AddDays(-back).ToString("yyyy-MM-dd");

    public void Dispose()
    {
        // Pooled connections keep the database file open, which would stop the directory from
        // being deleted on Windows.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void Usage_adds_up_by_app_day_and_host_over_a_date_range()
    {
        using var store = new UsageStore(_dir);
        store.AddUsageBatch(Day(0), [(@"c:\a.exe", "1.1.1.1", 100, 10), (@"c:\b.exe", "2.2.2.2", 5, 5)]);
        store.AddUsageBatch(Day(0), [(@"c:\a.exe", "1.1.1.1", 50, 0), (@"c:\b.exe", "1.1.1.1", 0, 0)]);
        store.AddUsage(Day(2), @"c:\b.exe", "2.2.2.2", 1000, 0);
        store.AddUsage(Day(9), @"c:\a.exe", "3.3.3.3", 7, 7);   // outside the range below

        // The range from six days ago to today includes Day(0) and Day(2) but not Day(9). b.exe
        // has 5+1000 = 1005 in and 5 out, a.exe 100+50 = 150 in and 10 out, and b.exe with more
        // bytes comes first.
        var byApp = store.UsageByApp(Today.AddDays(-6), Today);
        Assert.Equal([(@"c:\b.exe", 1005L, 5L), (@"c:\a.exe", 150L, 10L)], byApp);

        var byDay = store.UsageByDay(Today.AddDays(-6), Today);
        // Day(0) sums every row of that day: 100+5+50 = 155 in and 10+5 = 15 out; days are listed
        // oldest first.
        Assert.Equal([(Day(2), 1000L, 0L), (Day(0), 155L, 15L)], byDay);

        Assert.Equal([("1.1.1.1", 150L, 10L)], store.UsageByHost(Today, Today, @"c:\a.exe"));
        // A pair with no bytes made no row, so 1.1.1.1 has only a.exe's bytes.
        Assert.Equal(["2.2.2.2", "1.1.1.1"], store.UsageByHost(Today.AddDays(-6), Today).Select(h => h.remote));
    }

    [Fact]
    public void Alerts_come_back_newest_first_with_their_kind()
    {
        using var store = new UsageStore(_dir);
        store.AddAlert(new AlertEntry { Kind = AlertKind.NewApp, Title = "first", Message = "m1", AppKey = @"c:\a.exe" });
        store.AddAlert(new AlertEntry { Kind = AlertKind.Blocked, Title = "second", Message = "m2" });
        store.AddAlert(new AlertEntry { Kind = AlertKind.NewDevice, Title = "third", Message = "m3" });

        // A limit of 2 returns the two newest, newest first; without a limit the oldest comes
        // last, and its AppKey survives the round trip.
        var alerts = store.LoadAlerts(2);
        Assert.Equal(["third", "second"], alerts.Select(a => a.Title));
        Assert.Equal([AlertKind.NewDevice, AlertKind.Blocked], alerts.Select(a => a.Kind));
        Assert.Equal(@"c:\a.exe", store.LoadAlerts().Last().AppKey);

        store.ClearAlerts();
        Assert.Empty(store.LoadAlerts());
    }

    [Fact]
    public void Apps_round_trip_and_pid_keys_are_never_stored()
    {
        // A fixed time keeps the comparison exact; the second upsert of the same key must keep
        // this FirstSeen while taking the new name and state.
        var first = new DateTime(2026, 1, 2, 3, 4, 5);
        using (var store = new UsageStore(_dir))
        {
            store.UpsertApp(new AppEntry { Key = @"c:\app\app.exe", Path = @"C:\App\app.exe", Name = "App", FirstSeen = first });
            store.UpsertApp(new AppEntry { Key = @"c:\app\app.exe", Path = @"C:\App\app.exe", Name = "App 2", FirstSeen = DateTime.Now, State = FirewallState.Blocked });
            // A pid: key is transient, so this upsert must store nothing.
            store.UpsertApp(new AppEntry { Key = "pid:77", Name = "Process 77" });
        }
        // Reopening reads back from disk, so the data must have been written.
        using var reopened = new UsageStore(_dir);
        var app = Assert.Single(reopened.LoadApps());
        Assert.Equal((@"c:\app\app.exe", "App 2", @"C:\App\app.exe", first, FirewallState.Blocked), app);
    }

    [Fact]
    public void Maintenance_merges_pid_usage_into_unknown_prunes_old_days_and_trims_alerts()
    {
        using var store = new UsageStore(_dir);
        store.AddUsage(Day(0), "unknown", "2.2.2.2", 1, 1);
        store.AddUsage(Day(0), "pid:7", "2.2.2.2", 100, 50);
        store.AddUsage(Day(0), "pid:8", "2.2.2.2", 10, 5);
        store.AddUsage(Day(100), @"c:\a.exe", "1.1.1.1", 9, 9);
        store.SetHostName("1.1.1.1", "old.example");
        store.SetHostName("2.2.2.2", "kept.example");
        for (int i = 1; i <= 5; i++) store.AddAlert(new AlertEntry { Kind = AlertKind.Info, Title = "a" + i });

        var (oldUsage, oldAlerts, strayHosts, _) = store.RunMaintenance(90, 3);

        Assert.Equal((1, 2, 1), (oldUsage, oldAlerts, strayHosts));
        Assert.Equal([("unknown", 111L, 56L)], store.UsageByApp(Today.AddDays(-365), Today));
        Assert.Equal(["a5", "a4", "a3"], store.LoadAlerts().Select(a => a.Title));
        Assert.Equal(["2.2.2.2"], store.LoadHostNames().Keys);
    }

    [Fact]
    public void A_corrupt_database_is_set_aside_and_a_fresh_one_opens()
    {
        // The file exists but is not SQLite; opening must rename it to a belvozo.db.corrupt-* file
        // and start a new database that can store settings.
        File.WriteAllText(Path.Combine(_dir, "belvozo.db"), "this is not a database, just some text that fills a page");

        using var store = new UsageStore(_dir);
        store.SetSetting("askMode", "True");

        Assert.Equal("True", store.GetSetting("askMode"));
        Assert.Single(Directory.GetFiles(_dir, "belvozo.db.corrupt-*"));
    }
}
