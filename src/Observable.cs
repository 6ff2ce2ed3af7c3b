/*
 * Model types for the UI, plus the helpers that format them. Observable supplies the
 * PropertyChanged plumbing that HostEntry, AppEntry and DeviceEntry build on. Their setters also
 * raise the names of computed properties that depend on the changed field, so bindings to those
 * refresh too. RateHistory keeps a fixed window of in/out samples for each app, AlertEntry and
 * UsageRow are fixed records for lists, and Format turns byte counts and byte rates into display
 * text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Belvozo
{
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void Raise([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Returns false without raising when the value is unchanged under the type's default
            // equality comparer.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }
    }

    /// <summary>Fixed-size ring buffer of (in,out) byte counts.</summary>
    public sealed class RateHistory
    {
        public int Capacity { get; }
        public int Count { get; private set; }
        /// <summary>
        /// Two parallel arrays share one write index, so the in and out samples at a given slot
        /// always come from the same Push.
        /// </summary>
        private readonly double[] _in, _out;
        /// <summary>
        /// _head is the next slot to write, which is also the oldest sample once the buffer has
        /// wrapped.
        /// </summary>
        private int _head;

        public RateHistory(int capacity)
        {
            Capacity = capacity;
            _in = new double[capacity];
            _out = new double[capacity];
        }

        public void Push(double bytesIn, double bytesOut)
        {
            _in[_head] = bytesIn;
            _out[_head] = bytesOut;
            // Once Count reaches Capacity, each Push overwrites the oldest sample. For example,
            // with capacity 3, after four pushes _head is 1 and slot 0 holds the fourth sample.
            _head = (_head + 1) % Capacity;
            if (Count < Capacity) Count++;
        }

        /// <summary>Last <paramref name="n"/> samples, oldest→newest.</summary>
        public (double[] In, double[] Out) Snapshot(int n)
        {
            // n is capped at Capacity but not at Count, so before the buffer fills, the leading
            // entries come from slots never written, which hold 0.
            n = Math.Min(n, Capacity);
            var ri = new double[n];
            var ro = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Adding Capacity before the second modulo keeps the index non-negative, since
                // C#'s % keeps the sign of the dividend. For example, with capacity 5, _head 1 and
                // n 3, the indices are 3, 4 and 0, oldest to newest.
                int idx = ((_head - n + i) % Capacity + Capacity) % Capacity;
                ri[i] = _in[idx];
                ro[i] = _out[idx];
            }
            return (ri, ro);
        }

        public (double In, double Out) SumLast(int n)
        {
            var (ri, ro) = Snapshot(n);
            // Sums the same window that Snapshot returns, so n is capped the same way.
            return (ri.Sum(), ro.Sum());
        }
    }

    /// <summary>One remote host (IP). Address is fixed at construction.</summary>
    public sealed class HostEntry : Observable
    {
        public string Address { get; init; } = "";
        public DateTime LastSeen { get; set; } = DateTime.Now;

        private string _hostName;
        public string HostName { get => _hostName; set => Set(ref _hostName, value); }

        private long _bytesIn, _bytesOut;
        /// <summary>
        /// Total and TotalText are raised on every assignment, even when Set found the value
        /// unchanged.
        /// </summary>
        public long BytesIn { get => _bytesIn; set { Set(ref _bytesIn, value); Raise(nameof(Total)); Raise(nameof(TotalText)); } }
        public long BytesOut { get => _bytesOut; set { Set(ref _bytesOut, value); Raise(nameof(Total)); Raise(nameof(TotalText)); } }

        public long Total => BytesIn + BytesOut;
        public string TotalText => Format.Bytes(Total);

        /// <summary>Display line: "name (ip)" or just the ip.</summary>
        public string Display => string.IsNullOrEmpty(HostName) ? Address : $"{HostName} ({Address})";
        /// <summary>
        /// The HostName setter raises only HostName, so code that changes it calls this to refresh
        /// bindings on Display.
        /// </summary>
        public void RaiseDisplay() => Raise(nameof(Display));
    }

    /// <summary>One application (one exe).</summary>
    public sealed class AppEntry : Observable
    {
        public string Key { get; init; } = "";
        public string Path { get; init; } = "";
        public DateTime FirstSeen { get; init; } = DateTime.Now;

        private string _name = "";
        public string Name { get => _name; set => Set(ref _name, value); }

        private ImageSource? _icon;
        public ImageSource? Icon { get => _icon; set => Set(ref _icon, value); }

        private DateTime _lastSeen = DateTime.Now;
        public DateTime LastSeen { get => _lastSeen; set => Set(ref _lastSeen, value); }

        // --- counters (bytes) ---
        private long _bytesIn, _bytesOut;
        public long BytesIn { get => _bytesIn; set { Set(ref _bytesIn, value); Raise(nameof(TotalText)); } }
        public long BytesOut { get => _bytesOut; set { Set(ref _bytesOut, value); Raise(nameof(TotalText)); } }
        public string TotalText => Format.Bytes(BytesIn + BytesOut);

        // --- rates (bytes/sec) ---
        private double _rateIn, _rateOut;
        public double RateIn { get => _rateIn; set { Set(ref _rateIn, value); Raise(nameof(RateText)); Raise(nameof(IsActive)); } }
        public double RateOut { get => _rateOut; set { Set(ref _rateOut, value); Raise(nameof(RateText)); Raise(nameof(IsActive)); } }
        public string RateText => $"↓ {Format.Rate(RateIn)}   ↑ {Format.Rate(RateOut)}";
        /// <summary>
        /// An app counts as active whenever either rate is above zero; the RateIn and RateOut
        /// setters raise IsActive and RateText along with themselves.
        /// </summary>
        public bool IsActive => RateIn + RateOut > 0;

        /// <summary>
        /// Fixed at 300 samples; older ones are overwritten.
        /// </summary>
        public RateHistory History { get; } = new(300);

        public ObservableCollection<HostEntry> Hosts { get; } = new();
        /// <summary>
        /// Kept alongside Hosts for keyed lookup. Nothing here keeps the two in step, so callers
        /// that add a host must update both.
        /// </summary>
        public Dictionary<string, HostEntry> HostIndex { get; } = new();

        // --- firewall ---
        private FirewallState _state;
        public DateTime StateChangedAt { get; private set; } = DateTime.MinValue;
        public FirewallState State
        {
            get => _state;
            set
            {
                // The timestamp uses UTC, unlike the local-time LastSeen fields. It is taken
                // before Set, so even assigning the current state again moves it and re-raises the
                // derived names.
                StateChangedAt = DateTime.UtcNow;
                Set(ref _state, value);
                Raise(nameof(StateText));
                Raise(nameof(IsAllowed));
                Raise(nameof(IsBlocked));
            }
        }
        public string StateText => State switch { FirewallState.Allowed => "Allowed", FirewallState.Blocked => "Blocked", _ => "Ask" };
        public bool IsAllowed => State == FirewallState.Allowed;
        public bool IsBlocked => State == FirewallState.Blocked;

        private int _connections;
        public int Connections { get => _connections; set => Set(ref _connections, value); }

        public Dictionary<string, (long In, long Out)> PendingUsage { get; } = new();
    }

    public sealed class AlertEntry
    {
        public DateTime Time { get; init; } = DateTime.Now;
        public AlertKind Kind { get; init; }
        public string Title { get; init; } = "";
        public string Message { get; init; } = "";
        public string? AppKey { get; init; }
        public ImageSource? Icon { get; init; }

        /// <summary>
        /// HH gives 24-hour time, for example 14:05:09.
        /// </summary>
        public string TimeText => Time.ToString("HH:mm:ss");
        public string DateText => Time.ToString("yyyy-MM-dd");
        public string Glyph => Kind switch
        {
            AlertKind.NewApp => "\uE7E8",
            AlertKind.FirstConnect => "\uE774", // Globe
            AlertKind.Blocked => "\uE72E",
            AlertKind.Allowed => "\uE73E",
            AlertKind.NewDevice => "\uE977",
            _ => "\uE946"                       // Info
        };
    }

    /// <summary>A LAN device. IP and MAC are fixed at construction.</summary>
    public sealed class DeviceEntry : Observable
    {
        public string Ip { get; init; } = "";
        public string Mac { get; init; } = "";
        public DateTime FirstSeen { get; init; } = DateTime.Now;
        public string Vendor { get; set; } = "";

        private DateTime _lastSeen = DateTime.Now;
        public DateTime LastSeen { get => _lastSeen; set { Set(ref _lastSeen, value); Raise(nameof(IsOnline)); } }

        private string _hostName;
        /// <summary>
        /// Unlike HostEntry, this setter raises Display itself.
        /// </summary>
        public string HostName { get => _hostName; set { Set(ref _hostName, value); Raise(nameof(Display)); } }

        public string Display => string.IsNullOrEmpty(HostName) ? Ip : HostName;
        /// <summary>
        /// Online means seen less than three minutes ago by the local clock. Because this value
        /// changes with time alone, callers use RaiseOnline to make bindings re-read it.
        /// </summary>
        public bool IsOnline => (DateTime.Now - LastSeen).TotalMinutes < 3;
        public void RaiseOnline() => Raise(nameof(IsOnline));
    }

    /// <summary>Usage view row.</summary>
    public sealed class UsageRow
    {
        public string Name { get; init; } = "";
        public string Key { get; init; } = "";
        public ImageSource? Icon { get; init; }
        public long BytesIn { get; init; }
        public long BytesOut { get; init; }
        public long Total => BytesIn + BytesOut;
        public string InText => Format.Bytes(BytesIn);
        public string OutText => Format.Bytes(BytesOut);
        public string TotalText => Format.Bytes(Total);
        /// <summary>
        /// Share is the only settable member, so it can be filled in after the rows are built.
        /// </summary>
        public double Share { get; set; }
    }

    public static class Format
    {
        static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        public static string Bytes(double b)
        {
            int i = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB, so larger values
            // stay in TB. For example, 1536 gives "1.5 KB", and 500 gives "500 B" with no decimal.
            while (b >= 1024 && i < Units.Length - 1) { b /= 1024; i++; }
            return i == 0 ? $"{b:0} {Units[0]}" : $"{b:0.0} {Units[i]}";
        }

        /// <summary>Speed display in the industry convention: bits per second.</summary>
        public static string Rate(double bps)
        {
            // The input is bytes per second. Multiplying by 8 gives bits, and then decimal steps
            // of 1000 apply, unlike the 1024 steps in Bytes. For example, 1500 B/s is 12000 bits,
            // shown as "12.0 Kbps".
            double b = bps * 8;
            if (b < 1e3) return $"{b:0} bps";
            if (b < 1e6) return $"{b / 1e3:0.0} Kbps";
            if (b < 1e9) return $"{b / 1e6:0.0} Mbps";
            return $"{b / 1e9:0.00} Gbps";
        }
    }
}
