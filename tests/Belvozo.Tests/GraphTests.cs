/*
 * Covers RateHistory, a fixed-size buffer of inbound and outbound samples, Format's byte and
 * bit-rate strings, and TrafficMonitor's fallback when ETW cannot start, where Tick still fires
 * with no per-process samples and with interface totals.
 */
using Belvozo.Services;
using Xunit;

namespace Belvozo.Tests;

public class GraphTests
{
    [Fact]
    public void RateHistory_keeps_the_newest_samples_oldest_first()
    {
        // Capacity 5: after pushes 1 to 7, samples 1 and 2 are overwritten and Snapshot returns 3
        // to 7, oldest first.
        var h = new RateHistory(5);
        h.Push(1, 10);
        h.Push(2, 20);
        // Before the buffer fills, the older slots read as zero.
        Assert.Equal(new double[] { 0, 0, 1, 2 }, h.Snapshot(4).In);
        for (int i = 3; i <= 7; i++) h.Push(i, i * 10);
        var (ins, outs) = h.Snapshot(5);
        Assert.Equal(new double[] { 3, 4, 5, 6, 7 }, ins);
        Assert.Equal(new double[] { 30, 40, 50, 60, 70 }, outs);
        // SumLast(2) adds the newest two samples: 6+7 = 13 in and 60+70 = 130 out.
        Assert.Equal((13.0, 130.0), h.SumLast(2));
        // A request larger than the capacity is clamped to 5.
        Assert.Equal(5, h.Snapshot(99).In.Length);
    }

    [Fact]
    public void Format_uses_binary_bytes_and_decimal_bits()
    {
        Assert.Equal("1023 B", Format.Bytes(1023));
        // 1536 / 1024 = 1.5, shown with one decimal.
        Assert.Equal("1.5 KB", Format.Bytes(1536));
        // TB is the largest unit, so larger values keep counting in TB.
        Assert.Equal("2048.0 TB", Format.Bytes(2048.0 * (1L << 40)));
        // Rates take bytes per second times 8: 100 B/s is 800 bps, and 125000 B/s is 1,000,000
        // bps, or 1.0 Mbps.
        Assert.Equal("800 bps", Format.Rate(100));
        Assert.Equal("1.0 Mbps", Format.Rate(125000));
        Assert.Equal("1.00 Gbps", Format.Rate(125_000_000));
    }

    [Fact]
    public async Task TrafficMonitor_ticks_with_interface_totals_when_ETW_cannot_start()
    {
        using var monitor = new TrafficMonitor();
        var ticked = new TaskCompletionSource<(int Samples, long In, long Out)>();
        monitor.Tick += (samples, connects, totalIn, totalOut) => ticked.TrySetResult((samples.Count, totalIn, totalOut));
        monitor.Start();

        // The test expects ETW not to start here, with StartupError giving the reason.
        Assert.False(monitor.IsEtwActive);
        Assert.False(string.IsNullOrEmpty(monitor.StartupError));
        var (count, totalIn, totalOut) = await ticked.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, count);
        Assert.True(totalIn >= 0 && totalOut >= 0);
    }
}
