/*
 * Gathers network traffic and outbound connection events once a second. If a kernel TCP/IP trace
 * session starts, its handlers run on a dedicated thread, adding byte counts per process, remote
 * address and port into a concurrent dictionary and queuing connect events. A one-second timer
 * drains both and raises Tick. If session setup throws, the error is kept, and each tick instead
 * reports the growth in summed non-loopback interface counters, with no per-process samples. Start
 * must run before any ticks arrive, and Dispose stops the timer and then the session.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace Belvozo.Services;

/// <summary>
/// Background traffic + connection monitoring: an ETW kernel TCP/IP
/// session for per-process bytes and connect events, with an
/// interface-counter fallback when the session can't start.
/// </summary>
public sealed class TrafficMonitor : IDisposable
{
    private readonly System.Timers.Timer _timer = new() { Interval = 1000, AutoReset = true };
    /// <summary>
    /// Holds the sums for the current window only; OnTimer removes each entry it reports, so every
    /// tick starts from empty.
    /// </summary>
    private readonly ConcurrentDictionary<(int pid, string addr, int port), (long In, long Out)> _acc = new();
    private readonly ConcurrentQueue<ConnectEvent> _connects = new();
    private TraceEventSession? _session;
    private Thread? _etwThread;
    /// <summary>
    /// Baseline interface totals from the previous reading, used only in fallback mode to turn
    /// running counters into per-tick deltas.
    /// </summary>
    private long _ifaceIn, _ifaceOut;
    private bool _useFallback;

    public bool IsEtwActive { get; private set; }
    public string? StartupError { get; private set; }
    /// <summary>Called ~1/s on a background thread with the closed window.</summary>
    public event Action<List<TrafficSample>, List<ConnectEvent>, long, long>? Tick;

    public void Start()
    {
        try
        {
            // A previously crashed/elevated instance may still hold the
            // session name; reuse-or-clear it once.
            TraceEventSession.GetActiveSession("BelvozoKernel")?.Dispose();
            _session = new TraceEventSession("BelvozoKernel", TraceEventSessionOptions.Create)
            { StopOnDispose = true };
            _session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.NetworkTCPIP, KernelTraceEventParser.Keywords.None);
            var k = _session.Source.Kernel;
            // Sends count as Out and receives as In; TCP, UDP, IPv4 and IPv6 all feed the same
            // accumulator.
            k.TcpIpSend += d => Add(d.ProcessID, d.daddr, d.dport, 0, d.size);
            k.TcpIpRecv += d => Add(d.ProcessID, d.daddr, d.dport, d.size, 0);
            k.TcpIpSendIPV6 += d => Add(d.ProcessID, d.daddr, d.dport, 0, d.size);
            k.TcpIpRecvIPV6 += d => Add(d.ProcessID, d.daddr, d.dport, d.size, 0);
            k.UdpIpSend += d => Add(d.ProcessID, d.daddr, d.dport, 0, d.size);
            k.UdpIpRecv += d => Add(d.ProcessID, d.daddr, d.dport, d.size, 0);
            k.UdpIpSendIPV6 += d => Add(d.ProcessID, d.daddr, d.dport, 0, d.size);
            k.UdpIpRecvIPV6 += d => Add(d.ProcessID, d.daddr, d.dport, d.size, 0);
            k.TcpIpConnect += d => _connects.Enqueue(
                new ConnectEvent { Pid = d.ProcessID, RemoteAddress = d.daddr.ToString(),
                    RemotePort = d.dport, Tcp = true });
            k.TcpIpConnectIPV6 += d => _connects.Enqueue(
                new ConnectEvent { Pid = d.ProcessID, RemoteAddress = d.daddr.ToString(),
                    RemotePort = d.dport, Tcp = true });

            // Process blocks until the session stops, so disposing the session ends this thread;
            // the resulting exception is swallowed.
            _etwThread = new Thread(() =>
            {
                try { _session.Source.Process(); }
                catch { /* session stopped */ }
            })
            { IsBackground = true, Name = "NetConnector ETW" };
            _etwThread.Start();
            // Reached only if every setup step succeeded; any throw above switches to the
            // interface fallback instead.
            IsEtwActive = true;
        }
        catch (Exception ex)
        {
            StartupError = ex.Message;
            _useFallback = true;
            (_ifaceIn, _ifaceOut) = ReadInterfaceTotals();
        }
        // The timer runs in both modes, so Tick fires whether or not tracing started.
        _timer.Elapsed += (_, _) => OnTimer();
        _timer.Start();
    }

    private void Add(int pid, IPAddress addr, int port, long bytesIn, long bytesOut)
    {
        if (IPAddress.IsLoopback(addr)) return;
        // Two sends of 100 and 50 bytes to the same process, address and port yield one entry of
        // (0, 150).
        _acc.AddOrUpdate((pid, addr.ToString(), port),
            (bytesIn, bytesOut),
            (_, v) => (v.In + bytesIn, v.Out + bytesOut));
    }

    private void OnTimer()
    {
        var samples = new List<TrafficSample>();
        long inTotal = 0, outTotal = 0;
        if (_useFallback)
        {
            var (i, o) = ReadInterfaceTotals();
            // Clamped at zero because totals can drop, for example when an adapter disappears;
            // 5000 falling to 3000 reports 0 and rebases to 3000.
            inTotal = Math.Max(0, i - _ifaceIn);
            outTotal = Math.Max(0, o - _ifaceOut);
            _ifaceIn = i; _ifaceOut = o;
        }
        else
        {
            // Keys are snapshotted and removed one by one, so bytes added after a removal start a
            // new entry for the next window.
            foreach (var key in _acc.Keys.ToArray())
            {
                if (_acc.TryRemove(key, out var v))
                {
                    samples.Add(new TrafficSample
                    {
                        Pid = key.pid, BytesIn = v.In, BytesOut = v.Out,
                        RemoteAddress = key.addr, RemotePort = key.port,
                    });
                    inTotal += v.In;
                    outTotal += v.Out;
                }
            }
        }
        var cons = new List<ConnectEvent>();
        while (_connects.TryDequeue(out var c)) cons.Add(c);
        // Invoked on the timer's thread; in fallback mode samples is always empty.
        Tick?.Invoke(samples, cons, inTotal, outTotal);
    }

    private static (long In, long Out) ReadInterfaceTotals()
    {
        long i = 0, o = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback is excluded here to match Add, which ignores loopback addresses.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var s = nic.GetIPStatistics();
                i += s.BytesReceived; o += s.BytesSent;
            }
        }
        catch { }
        // If enumeration fails, the sums gathered so far are returned, possibly zero.
        return (i, o);
    }

    public void Dispose()
    {
        // The timer is stopped first so no tick runs against a disposed session.
        _timer.Stop();
        try { _session?.Dispose(); } catch { }
    }
}
