using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Belvozo.Services;

/// <summary>Process paths, app keys, display names and icons.</summary>
public static class ProcessInfo
{
    private const string TransientPrefix = "pid:";
    // PIDs are reused, so a looked-up path is trusted for a short while only.
    private static readonly TimeSpan PathTtl = TimeSpan.FromSeconds(30);
    private static readonly Dictionary<int, (string? Path, DateTime At)> Paths = new();

    /// <summary>The app key: the path, case folded because events and process lookups spell
    /// paths differently; <c>pid:&lt;n&gt;</c> when no path is known.</summary>
    public static string KeyFor(string? path, int pid) =>
        string.IsNullOrEmpty(path) ? TransientPrefix + pid : path.ToLowerInvariant();

    /// <summary>Per-PID keys, which are never persisted.</summary>
    public static bool IsTransientKey(string key) => key.StartsWith(TransientPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Full image path of a process; PID 4 is "System". Cached, as it runs for every
    /// sample every second on the UI thread.</summary>
    public static string? PathForPid(int pid)
    {
        if (pid == 4) return "System";
        if (pid <= 0) return null;
        var now = DateTime.UtcNow;
        lock (Paths)
            if (Paths.TryGetValue(pid, out var hit) && now - hit.At < PathTtl) return hit.Path;
        var path = QueryImagePath(pid);
        lock (Paths)
        {
            if (Paths.Count > 4096) Paths.Clear();
            Paths[pid] = (path, now);
        }
        return path;
    }

    /// <summary>The file description, else the file name; "System"; a name for a bare PID.</summary>
    public static string NameFor(string? path, int pid)
    {
        if (path == "System") return "System";
        if (string.IsNullOrEmpty(path)) return "Process " + pid;
        try
        {
            if (File.Exists(path) && FileVersionInfo.GetVersionInfo(path).FileDescription is { Length: > 0 } d)
                return d.Trim();
        }
        catch { }
        return Path.GetFileName(path);
    }

    /// <summary>The file's icon, frozen and cached; null where there is none.</summary>
    public static ImageSource? IconFor(string? path) => Icons.For(path);

    // Kept apart so that the key and path members never load WPF.
    private static class Icons
    {
        private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

        public static ImageSource? For(string? path)
        {
            if (string.IsNullOrEmpty(path) || !path.Contains('\\')) return null;
            lock (Cache)
                if (Cache.TryGetValue(path, out var hit)) return hit;
            ImageSource? image = null;
            try
            {
                if (File.Exists(path) && System.Drawing.Icon.ExtractAssociatedIcon(path) is { } icon)
                    using (icon)
                    {
                        var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
                        source.Freeze();
                        image = source;
                    }
            }
            catch { }
            lock (Cache) Cache[path] = image;
            return image;
        }
    }

    private static string? QueryImagePath(int pid)
    {
        var h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (h == 0) return null;
        try
        {
            var buf = new StringBuilder(1024);
            int size = buf.Capacity;
            return QueryFullProcessImageName(h, 0, buf, ref size) ? buf.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
