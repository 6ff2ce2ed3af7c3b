/*
 * Keeps per-day traffic counters per app and remote host, known apps, alerts, network devices,
 * settings and cached host names in one SQLite file, and hands them back as plain lists and maps.
 * The constructor opens the file and creates any missing tables, moving an unopenable file aside
 * and retrying once. Writers go through the locking Exec helper or build a transaction under the
 * same lock, and readers copy rows into lists before releasing it. After Dispose, reads return
 * empty results or null and writes are silently dropped. RunMaintenance folds "pid:" usage into
 * the 'unknown' app, prunes by age and count, and reports how many rows each step removed.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace Belvozo.Services;

/// <summary>
/// WAL-mode SQLite store for app/usage history, alerts, devices and host-name
/// cache. WAL mode allows UI reads while ingest writes.
///
/// A single SqliteConnection is shared across threads via the _lock
/// below. Every public method takes `lock(_lock)` and checks the post-Dispose
/// `_disposed` flag. All values are passed as statement parameters
/// (no string interpolation of user-controlled values into SQL).
/// </summary>
public sealed class UsageStore : IDisposable
{
    /// <summary>
    /// Default age limit, in days, that RunMaintenance uses to prune usage rows.
    /// </summary>
    public const int UsageRetentionDays = 90;
    /// <summary>
    /// Default number of newest alert rows that RunMaintenance keeps.
    /// </summary>
    public const int MaxStoredAlerts = 2000;

    /// <summary>
    /// The one connection every method uses; it is created in the constructor and closed only by
    /// Dispose.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Set once by Dispose under the lock; every later call sees it and returns early instead of
    /// touching the closed connection.
    /// </summary>
    private bool _disposed;
    public string DbPath { get; }

    public UsageStore() : this(null) { }
    // Every access to the single shared connection, including Dispose() and
    // RunMaintenance(), takes this lock.
    private readonly object _lock = new();
    /// <summary>
    /// A null dir falls back to DataDir.Current, and the directory is created first so the database
    /// file can be made inside it.
    /// </summary>
    public UsageStore(string? dir)
    {
        dir ??= DataDir.Current;
        Directory.CreateDirectory(dir);
        DbPath = Path.Combine(dir, "belvozo.db");
        try
        {
            _db = OpenAndMigrate(DbPath);
        }
        catch (SqliteException ex)
        {
            // The database file is corrupt (or not a database at all). Set the bad
            // file(s) aside so the app still starts; data recorded from here on
            // starts a fresh store.
            SqliteConnection.ClearAllPools();
            // The timestamp makes each set-aside name distinct, so a repeated failure does not
            // collide with an earlier renamed file.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The main file plus its WAL and shared-memory companions are moved together; leaving
            // either companion behind could let it be paired with the new empty database.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                try
                {
                    // Each rename is tried on its own and failures are swallowed, so a missing or
                    // locked companion does not stop the others from moving.
                    if (File.Exists(DbPath + suffix))
                        File.Move(DbPath + suffix, DbPath + ".corrupt-" + stamp + suffix);
                }
                catch { }
            }
            CrashLog.Write("database could not be opened and was set aside: " + ex.Message);
            // If this second open also throws, the exception leaves the constructor and no store
            // is created.
            _db = OpenAndMigrate(DbPath);
        }
    }

    private static SqliteConnection OpenAndMigrate(string path)
    {
        var db = new SqliteConnection("Data Source=" + path);
        try
        {
            db.Open();
            using var c = db.CreateCommand();
            // busy_timeout makes a locked database wait up to 5000 ms before failing; the usage
            // primary key on (day, app_key, host) is what the upserts in AddUsageBatch and
            // RunMaintenance conflict on.
            c.CommandText = """
                PRAGMA journal_mode=WAL;
                PRAGMA synchronous=NORMAL;
                PRAGMA busy_timeout=5000;
                CREATE TABLE IF NOT EXISTS apps(key TEXT PRIMARY KEY, name TEXT, path TEXT, first_seen TEXT, state INTEGER DEFAULT 0);
                CREATE TABLE IF NOT EXISTS usage(day TEXT, app_key TEXT, host TEXT, bytes_in INTEGER, bytes_out INTEGER, PRIMARY KEY(day, app_key, host));
                CREATE INDEX IF NOT EXISTS usage_app_day ON usage(app_key, day);
                CREATE TABLE IF NOT EXISTS alerts(id INTEGER PRIMARY KEY AUTOINCREMENT, time TEXT, kind INTEGER, title TEXT, message TEXT, app_key TEXT);
                CREATE TABLE IF NOT EXISTS devices(mac TEXT PRIMARY KEY, ip TEXT, name TEXT, first_seen TEXT, last_seen TEXT);
                CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);
                CREATE TABLE IF NOT EXISTS hosts(address TEXT PRIMARY KEY, name TEXT);
                """;
            c.ExecuteNonQuery();
            return db;
        }
        catch
        {
            // On any failure the half-opened connection is disposed before rethrowing, so it is
            // not left holding the file the constructor may try to rename.
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs one write under the lock with named parameters; a null value is sent as DBNull so it is
    /// stored as SQL NULL.
    /// </summary>
    private void Exec(string sql, params (string n, object? v)[] args)
    {
        lock (_lock)
        {
            // After Dispose the write is dropped with no error.
            if (_disposed) return;
            using var c = _db.CreateCommand();
            c.CommandText = sql;
            foreach (var (n, v) in args) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
            c.ExecuteNonQuery();
        }
    }

    // ---- apps --------------------------------------------------------

    private static DateTime ParseTime(SqliteDataReader r, int i, DateTime fallback)
        => !r.IsDBNull(i) && DateTime.TryParse(r.GetString(i), null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : fallback;

    /// <summary>
    /// NULL text reads back as an empty string, which callers receive in place of null.
    /// </summary>
    private static string Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);
    /// <summary>
    /// NULL numbers read back as 0; this covers SUM results when every summed value is NULL.
    /// </summary>
    private static long Long(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetInt64(i);

    public void UpsertApp(AppEntry a)
    {
        // Transient keys are never stored, so they do not appear in LoadApps after a restart.
        if (ProcessInfo.IsTransientKey(a.Key)) return;
        // On conflict only name, path and state are overwritten; first_seen keeps the value from
        // the first insert.
        Exec("INSERT INTO apps(key,name,path,first_seen,state) VALUES($k,$n,$p,$f,$s) " +
             "ON CONFLICT(key) DO UPDATE SET name=$n, path=$p, state=$s",
            ("$k", a.Key), ("$n", a.Name), ("$p", a.Path), ("$f", a.FirstSeen.ToString("o")), ("$s", (int)a.State));
    }

    public void DeleteApp(string key) =>
        Exec("DELETE FROM apps WHERE key=$k", ("$k", key));

    public List<(string key, string name, string path, DateTime first, FirewallState state)> LoadApps()
    {
        var list = new List<(string, string, string, DateTime, FirewallState)>();
        // PID-only apps are ephemeral and keyed in the DB as "pid:<n>"; they are
        // not loaded.
        lock (_lock)
        {
            if (_disposed) return list;
            using var c = _db.CreateCommand();
            // Rows whose key starts with "pid:" are filtered out in SQL.
            c.CommandText = "SELECT key,name,path,first_seen,state FROM apps WHERE key NOT LIKE 'pid:%'";
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var key = Str(r, 0);
                // Rows with a NULL or empty key are skipped, since Str turns NULL into "".
                if (key.Length == 0) continue;
                // A NULL state reads as 0, and any number outside FirewallState's defined values
                // falls back to the enum's default rather than an undefined enum value.
                var state = r.IsDBNull(4) ? 0 : r.GetInt32(4);
                list.Add((key, Str(r, 1), Str(r, 2), ParseTime(r, 3, DateTime.Now),
                    Enum.IsDefined(typeof(FirewallState), state) ? (FirewallState)state : default));
            }
        }
        return list;
    }

    // ---- usage -------------------------------------------------------

    /// <summary>Add to today's per-(app,host) counters.</summary>
    public void AddUsage(string day, string appKey, string? host, long bytesIn, long bytesOut)
        => AddUsageBatch(day, new[] { (appKey, host, bytesIn, bytesOut) });

    /// <summary>
    /// Adds a batch of per-(app, host) byte counters inside one transaction with a
    /// reused prepared statement. All rows in <paramref name="rows"/> are recorded
    /// under <paramref name="day"/>.
    /// </summary>
    public void AddUsageBatch(string day, IEnumerable<(string appKey, string? host, long bytesIn, long bytesOut)> rows)
    {
        // The whole batch commits as one transaction; if enumerating rows or any insert throws,
        // the transaction is disposed without Commit and none of the batch is kept.
        lock (_lock)
        {
            if (_disposed) return;
            using var tx = _db.BeginTransaction();
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "INSERT INTO usage(day,app_key,host,bytes_in,bytes_out) VALUES($d,$a,$h,$i,$o) " +
                            "ON CONFLICT(day,app_key,host) DO UPDATE SET bytes_in=bytes_in+$i, bytes_out=bytes_out+$o";
            // Parameters are created once and only their values are reassigned per row, so the
            // same statement text is reused for every row.
            var pd = c.Parameters.Add("$d", SqliteType.Text);
            var pa = c.Parameters.Add("$a", SqliteType.Text);
            var ph = c.Parameters.Add("$h", SqliteType.Text);
            var pi = c.Parameters.Add("$i", SqliteType.Integer);
            var po = c.Parameters.Add("$o", SqliteType.Integer);
            // The day is bound once because every row in the batch shares it.
            pd.Value = day;
            foreach (var (appKey, host, bytesIn, bytesOut) in rows)
            {
                // Rows with no traffic in either direction are skipped, so no zero-valued rows are
                // created.
                if (bytesIn == 0 && bytesOut == 0) continue;
                pa.Value = appKey;
                ph.Value = host ?? (object)DBNull.Value;
                pi.Value = bytesIn;
                po.Value = bytesOut;
                // An existing row gains the new amounts: stored 100 in and 20 out plus 50 in and 5
                // out leaves 150 in and 25 out.
                c.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Totals traffic per app over the inclusive day range, largest combined total first.
    /// </summary>
    public List<(string key, long bytesIn, long bytesOut)> UsageByApp(DateTime from, DateTime to)
    {
        var list = new List<(string, long, long)>();
        lock (_lock)
        {
            if (_disposed) return list;
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT app_key, SUM(bytes_in), SUM(bytes_out) FROM usage " +
                            "WHERE day>=$f AND day<=$t GROUP BY app_key ORDER BY SUM(bytes_in)+SUM(bytes_out) DESC";
            // Days are compared as text, which orders correctly only when stored day values use
            // this same zero-padded yyyy-MM-dd form.
            c.Parameters.AddWithValue("$f", from.ToString("yyyy-MM-dd"));
            c.Parameters.AddWithValue("$t", to.ToString("yyyy-MM-dd"));
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add((Str(r, 0), Long(r, 1), Long(r, 2)));
        }
        return list;
    }

    /// <summary>
    /// Totals traffic per remote host, optionally for one app, returning at most the 200 hosts with
    /// the largest combined totals; a NULL host reads back as "".
    /// </summary>
    public List<(string remote, long bytesIn, long bytesOut)> UsageByHost(DateTime from, DateTime to, string? appKey = null)
    {
        var list = new List<(string, long, long)>();
        lock (_lock)
        {
            if (_disposed) return list;
            using var c = _db.CreateCommand();
            // Only fixed text is appended for the optional filter; the app key itself is bound as
            // $a.
            c.CommandText = "SELECT host, SUM(bytes_in), SUM(bytes_out) FROM usage WHERE day>=$f AND day<=$t" +
                            (appKey != null ? " AND app_key=$a" : "") +
                            " GROUP BY host ORDER BY SUM(bytes_in)+SUM(bytes_out) DESC LIMIT 200";
            c.Parameters.AddWithValue("$f", from.ToString("yyyy-MM-dd"));
            c.Parameters.AddWithValue("$t", to.ToString("yyyy-MM-dd"));
            if (appKey != null) c.Parameters.AddWithValue("$a", appKey);
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add((Str(r, 0), Long(r, 1), Long(r, 2)));
        }
        return list;
    }

    /// <summary>
    /// Totals all apps per day in ascending day order; days with no rows are absent rather than
    /// returned as zero.
    /// </summary>
    public List<(string day, long bytesIn, long bytesOut)> UsageByDay(DateTime from, DateTime to)
    {
        var list = new List<(string, long, long)>();
        lock (_lock)
        {
            if (_disposed) return list;
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT day, SUM(bytes_in), SUM(bytes_out) FROM usage " +
                            "WHERE day>=$f AND day<=$t GROUP BY day ORDER BY day";
            c.Parameters.AddWithValue("$f", from.ToString("yyyy-MM-dd"));
            c.Parameters.AddWithValue("$t", to.ToString("yyyy-MM-dd"));
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add((Str(r, 0), Long(r, 1), Long(r, 2)));
        }
        return list;
    }

    // ---- alerts ------------------------------------------------------

    public void AddAlert(AlertEntry a) =>
        Exec("INSERT INTO alerts(time,kind,title,message,app_key) VALUES($t,$k,$ti,$m,$a)",
            ("$t", a.Time.ToString("o")), ("$k", (int)a.Kind), ("$ti", a.Title), ("$m", a.Message), ("$a", a.AppKey));

    /// <summary>
    /// Returns up to limit alerts, newest first by insertion id rather than by stored time.
    /// </summary>
    public List<AlertEntry> LoadAlerts(int limit = 500)
    {
        var list = new List<AlertEntry>();
        lock (_lock)
        {
            if (_disposed) return list;
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT time,kind,title,message,app_key FROM alerts ORDER BY id DESC LIMIT $l";
            c.Parameters.AddWithValue("$l", limit);
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(new AlertEntry
            {
                Time = ParseTime(r, 0, DateTime.MinValue),
                Kind = r.IsDBNull(1) ? AlertKind.Blocked : (AlertKind)r.GetInt32(1),
                Title = Str(r, 2), Message = Str(r, 3),
                AppKey = r.IsDBNull(4) ? null : r.GetString(4)
            });
        }
        return list;
    }

    /// <summary>
    /// Deletes every alert row; AUTOINCREMENT ids are not reused afterwards, so LoadAlerts' id
    /// ordering still puts new alerts first.
    /// </summary>
    public void ClearAlerts() => Exec("DELETE FROM alerts");

    // ---- devices -----------------------------------------------------

    public void UpsertDevice(DeviceEntry d) =>
        Exec("INSERT INTO devices(mac,ip,name,first_seen,last_seen) VALUES($m,$i,$n,$f,$l) " +
             "ON CONFLICT(mac) DO UPDATE SET ip=$i, name=COALESCE($n,name), last_seen=$l",
            ("$m", d.Mac), ("$i", d.Ip), ("$n", d.HostName), ("$f", d.FirstSeen.ToString("o")), ("$l", d.LastSeen.ToString("o")));

    public List<DeviceEntry> LoadDevices()
    {
        var list = new List<DeviceEntry>();
        lock (_lock)
        {
            if (_disposed) return list;
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT mac,ip,name,first_seen,last_seen FROM devices";
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                // first_seen falls back to now, and last_seen falls back to that first_seen value
                // when missing or unparsable.
                var first = ParseTime(r, 3, DateTime.Now);
                list.Add(new DeviceEntry { Mac = Str(r, 0), Ip = Str(r, 1), HostName = r.IsDBNull(2) ? null : r.GetString(2), FirstSeen = first, LastSeen = ParseTime(r, 4, first) });
            }
        }
        return list;
    }

    // ---- host-name cache ---------------------------------------------

    public void SetHostName(string address, string name) =>
        Exec("INSERT INTO hosts(address,name) VALUES($a,$n) ON CONFLICT(address) DO UPDATE SET name=$n",
            ("$a", address), ("$n", name));

    public Dictionary<string, string> LoadHostNames()
    {
        var map = new Dictionary<string, string>();
        lock (_lock)
        {
            if (_disposed) return map;
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT address,name FROM hosts";
            using var r = c.ExecuteReader();
            while (r.Read()) if (!r.IsDBNull(0) && !r.IsDBNull(1)) map[r.GetString(0)] = r.GetString(1);
        }
        return map;
    }

    // ---- settings ----------------------------------------------------

    public string? GetSetting(string key)
    {
        lock (_lock)
        {
            if (_disposed) return null;
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT value FROM settings WHERE key=$k";
            c.Parameters.AddWithValue("$k", key);
            // Returns null when no row matches, and also when the stored value is not text.
            return c.ExecuteScalar() as string;
        }
    }

    public void SetSetting(string key, string value) =>
        Exec("INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v",
            ("$k", key), ("$v", value));

    /// <summary>
    /// Deletes all usage rows; apps, alerts, devices and host names are left in place.
    /// </summary>
    public void ClearUsage() => Exec("DELETE FROM usage");

    /// <summary>
    /// Compacts the database: usage of the PID:n fallback entries is merged into the
    /// 'unknown' app and those entries are removed, usage older than the retention
    /// window is pruned, only the newest alerts are kept and host names without
    /// traffic history are dropped.
    /// </summary>
    public (int oldUsage, int oldAlerts, int strayHosts, int stubApps)
        RunMaintenance(int usageDays = UsageRetentionDays, int maxAlerts = MaxStoredAlerts)
    {
        lock (_lock)
        {
        // After Dispose all four counts come back as zero.
        if (_disposed) return default;
        using var tx = _db.BeginTransaction();
        // merge PID:n aggregates into the 'unknown' app rows
        Exec("INSERT INTO usage(day,app_key,host,bytes_in,bytes_out)\n" +
             "SELECT day, 'unknown', host, SUM(bytes_in), SUM(bytes_out) FROM usage WHERE app_key LIKE 'pid:%' GROUP BY day, host\n" +
             "ON CONFLICT(day,app_key,host) DO UPDATE SET bytes_in=bytes_in+excluded.bytes_in, bytes_out=bytes_out+excluded.bytes_out", tx);
        // The "pid:" usage rows are deleted only after the merge above has copied their sums, so
        // their traffic stays counted under 'unknown'.
        Exec("DELETE FROM usage WHERE app_key LIKE 'pid:%'", tx);
        // The number of "pid:" app rows removed is what the result reports as stubApps.
        int stubApps = Exec("DELETE FROM apps WHERE key LIKE 'pid:%'", tx);
        // Rows dated before today minus usageDays go; with 90 days, a row dated exactly 90 days
        // ago is kept and one dated 91 days ago is removed.
        int oldUsage = Exec("DELETE FROM usage WHERE day < $c", tx,
            ("$c", DateTime.Today.AddDays(-usageDays).ToString("yyyy-MM-dd")));
        // keep only the newest maxAlerts alert rows
        int oldAlerts = Exec(
            "DELETE FROM alerts WHERE id <= (SELECT id FROM alerts ORDER BY id DESC LIMIT 1 OFFSET $n)", tx,
            ("$n", maxAlerts));
        // host-name cache: only names for hosts we still have traffic history for
        int strayHosts = Exec("DELETE FROM hosts WHERE address NOT IN (SELECT host FROM usage WHERE host IS NOT NULL)", tx);
        tx.Commit();
        // Runs after Commit; TRUNCATE checkpoints the WAL and resets it to zero length, and any
        // failure is ignored because the pruning is already committed.
        try { using var o = _db.CreateCommand(); o.CommandText = "PRAGMA optimize; PRAGMA wal_checkpoint(TRUNCATE);"; o.ExecuteNonQuery(); }
        catch { }
        return (oldUsage, oldAlerts, strayHosts, stubApps);
        }
    }

    /// <summary>
    /// Safe to call more than once; only the first call does any work.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
        if (_disposed) return;
        // The flag is set before closing, so a failing optimize below still leaves the store
        // marked disposed.
        _disposed = true;
        // Refresh planner statistics, then close.
        try { using var c = _db.CreateCommand(); c.CommandText = "PRAGMA optimize;"; c.ExecuteNonQuery(); }
        catch { }
        _db.Dispose();
        }
    }

    /// <summary>
    /// Runs one statement inside the caller's transaction and returns the affected row count;
    /// unlike the other Exec it takes no lock and does not check _disposed, so it relies on its
    /// caller for both.
    /// </summary>
    private int Exec(string sql, SqliteTransaction tx, params (string n, object? v)[] args)
    {
        using var c = _db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        foreach (var (n, v) in args) c.Parameters.AddWithValue(n, v);
        return c.ExecuteNonQuery();
    }
}
