/*
 * ScanAsync pings every host address of each local IPv4 subnet, at most 64 at a time, only so that
 * Windows records their MACs, then keeps the arp -a entries inside those subnets. All subnet math
 * runs on addresses turned into 32-bit numbers by ToUInt.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.IO;

namespace Belvozo.Services;

/// <summary>
/// Devices on the local IPv4 subnets: a bounded ping sweep fills the ARP table, which is then
/// read for (ip, mac) pairs.
/// </summary>
public static class DeviceScanner
{
    // At most this many addresses per subnet (a /22); larger subnets are swept around this PC.
    private const int MaxHosts = 1024;
    private const int PingTimeoutMs = 400;
    private static readonly Regex ArpLine = new(@"(\d{1,3}(?:\.\d{1,3}){3})\s+((?:[0-9a-f]{2}-){5}[0-9a-f]{2})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static async Task<List<(string ip, string mac)>> ScanAsync(CancellationToken ct = default)
    {
        var subnets = LocalSubnets();
        // Distinct drops addresses shared by two interfaces on the same subnet.
        var targets = subnets.SelectMany(s => Hosts(s.Address, s.Mask)).Distinct().ToList();
        using var gate = new SemaphoreSlim(64);
        await Task.WhenAll(targets.Select(async ip =>
        {
            await gate.WaitAsync(ct);
            // Replies and timeouts are ignored; a cancel stops the waiting pings with
            // OperationCanceledException.
            try { using var ping = new Ping(); await ping.SendPingAsync(ip, PingTimeoutMs); }
            catch (PingException) { }
            finally { gate.Release(); }
        }));
        ct.ThrowIfCancellationRequested();

        var arp = FirewallService.Run(Path.Combine(Environment.SystemDirectory, "arp.exe"), "-a", 15000);
        var found = new List<(string, string)>();
        foreach (Match m in ArpLine.Matches(arp))
        {
            var ip = IPAddress.Parse(m.Groups[1].Value);
            var mac = m.Groups[2].Value.ToUpperInvariant();
            // Broadcast and multicast entries are no devices.
            if (mac == "FF-FF-FF-FF-FF-FF" || mac.StartsWith("01-00-5E")) continue;
            // A MAC seen twice keeps its first address, so a device listed on two interfaces
            // appears once.
            if (subnets.Any(s => SameSubnet(ip, s.Address, s.Mask)) && !found.Any(f => f.Item2 == mac))
                found.Add((ip.ToString(), mac));
        }
        return found;
    }

    /// <summary>The host name by reverse DNS, or null.</summary>
    public static async Task<string?> ResolveAsync(string address)
    {
        try
        {
            if (!IPAddress.TryParse(address, out var ip)) return null;
            var name = (await Dns.GetHostEntryAsync(ip)).HostName;
            // A name equal to the address counts as none, as does any lookup failure.
            return string.IsNullOrEmpty(name) || name == address ? null : name;
        }
        catch { return null; }
    }

    private static List<(IPAddress Address, IPAddress Mask)> LocalSubnets() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !u.Address.ToString().StartsWith("169.254."))
            .Select(u => (u.Address, u.IPv4Mask)).ToList();

    private static uint ToUInt(IPAddress a) => BitConverter.ToUInt32(a.GetAddressBytes().Reverse().ToArray());

    private static bool SameSubnet(IPAddress ip, IPAddress local, IPAddress mask) =>
        (ToUInt(ip) & ToUInt(mask)) == (ToUInt(local) & ToUInt(mask));

    private static IEnumerable<IPAddress> Hosts(IPAddress local, IPAddress mask)
    {
        uint m = ToUInt(mask), self = ToUInt(local);
        // A very wide mask is narrowed to the /22 around this PC.
        if ((ulong)~m + 1 > MaxHosts) m = ~(uint)(MaxHosts - 1);
        uint network = self & m, broadcast = network | ~m;
        // Skips the network and broadcast addresses and this PC; a /31 or /32 yields nothing.
        for (uint a = network + 1; a < broadcast; a++)
            if (a != self)
                yield return new IPAddress(BitConverter.GetBytes(a).Reverse().ToArray());
    }
}
