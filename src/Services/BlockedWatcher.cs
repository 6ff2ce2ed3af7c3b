using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Belvozo.Services;

/// <summary>
/// Watches the Security log for event 5157 (the Windows Filtering Platform blocked a
/// connection), outbound only. Start turns on failure auditing of the "Filtering Platform
/// Connection" subcategory, by its GUID because its name is localized.
/// </summary>
public sealed class BlockedWatcher : IDisposable
{
    private const string AuditSubcategory = "{0CCE9226-69AE-11D9-BED3-505054503030}";
    private const string Outbound = "%%14593";
    private EventLogWatcher? _watcher;
    private Dictionary<string, string>? _devices;

    public event Action<BlockedAttempt>? Blocked;
    /// <summary>Null while watching.</summary>
    public string? StartupError { get; private set; }

    public void Start()
    {
        try
        {
            var (code, output) = FirewallService.RunWithExitCode(AuditPol, $"/set /subcategory:{AuditSubcategory} /failure:enable", 15000);
            if (code != 0) throw new InvalidOperationException("auditpol: " + output.Trim());
            _watcher = new EventLogWatcher(new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=5157)]]"));
            _watcher.EventRecordWritten += OnRecord;
            _watcher.Enabled = true;
        }
        catch (Exception ex)
        {
            StartupError = ex.Message;
            CrashLog.Write("blocked-connection watcher: " + ex.Message);
        }
    }

    /// <summary>Uninstall: failure auditing of the subcategory back off.</summary>
    public static void DisableAudit() =>
        FirewallService.Run(AuditPol, $"/set /subcategory:{AuditSubcategory} /failure:disable", 15000);

    private static string AuditPol => Path.Combine(Environment.SystemDirectory, "auditpol.exe");

    private void OnRecord(object? sender, EventRecordWrittenEventArgs e)
    {
        using var r = e.EventRecord;
        if (r is null) return;
        try
        {
            // 5157's data: ProcessID, Application, Direction, SourceAddress, SourcePort,
            // DestAddress, DestPort, Protocol, ...
            var p = r.Properties;
            if (p.Count < 8 || p[2].Value?.ToString() != Outbound) return;
            Blocked?.Invoke(new BlockedAttempt
            {
                // Declared a pointer: the reader may hand it over as IntPtr, which isn't IConvertible.
                Pid = p[0].Value is IntPtr pid ? (int)pid : Convert.ToInt32(p[0].Value),
                ExePath = DrivePath(p[1].Value?.ToString() ?? ""),
                RemoteAddress = p[5].Value?.ToString() ?? "",
                RemotePort = Convert.ToInt32(p[6].Value),
                Protocol = Convert.ToInt32(p[7].Value) switch { 6 => "TCP", 17 => "UDP", var n => n.ToString() },
                Time = r.TimeCreated ?? DateTime.Now,
            });
        }
        catch (Exception ex) { CrashLog.Write("event 5157: " + ex.Message); }
    }

    /// <summary>"\device\harddiskvolume3\x.exe" to "C:\x.exe"; "System" stays.</summary>
    private string DrivePath(string path)
    {
        _devices ??= DeviceMap();
        foreach (var (device, drive) in _devices)
            if (path.StartsWith(device + "\\", StringComparison.OrdinalIgnoreCase))
                return drive + path[device.Length..];
        return path;
    }

    private static Dictionary<string, string> DeviceMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var buf = new StringBuilder(1024);
        foreach (var drive in Environment.GetLogicalDrives())
        {
            var letter = drive.TrimEnd('\\');
            if (QueryDosDevice(letter, buf, buf.Capacity) > 0) map[buf.ToString()] = letter;
        }
        return map;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int QueryDosDevice(string deviceName, StringBuilder target, int max);

    public void Dispose()
    {
        if (_watcher is null) return;
        try { _watcher.Enabled = false; } catch { }
        _watcher.Dispose();
    }
}
