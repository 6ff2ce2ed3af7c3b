/*
 * Shows devices found on the local network and runs manual scans that merge results into the
 * shared device list. The summary line is rebuilt when that list changes and, while the view is
 * visible, on ticks that fall on a wall-clock second divisible by 10. A scan matches each result
 * to a stored device by MAC address, stamps it with the scan time, saves it, and looks up a host
 * name only for devices that still lack one.
 */
using System.Windows;
using System.Windows.Controls;
using Belvozo.Services;

namespace Belvozo.Views;

/// <summary>
/// Devices found by scanning the local network, kept by MAC address with their
/// last-seen time and host name.
/// </summary>
public partial class ThingsView : UserControl, IRefreshable
{
    public ThingsView()
    {
        InitializeComponent();
        DataContext = AppState.Current;

        AppState.Current.Devices.CollectionChanged += (_, _) => Refresh();
        // Only ticks landing on seconds such as :00, :10 or :20 refresh the count, and only while
        // the view is visible.
        AppState.Current.Ticked += () => { if (IsVisible && DateTime.Now.Second % 10 == 0) Refresh(); };
    }

    public void Refresh()
    {
        var devs = AppState.Current.Devices;
        Summary.Text = $"{devs.Count(dev => dev.IsOnline)} online, {devs.Count} known. Rescans every 2 minutes.";
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        ScanBtn.IsEnabled = false;
        Summary.Text = "Scanning…";
        try
        {
            var live = await DeviceScanner.ScanAsync(CancellationToken.None);
            var now = DateTime.Now;
            foreach (var (ip, mac) in live)
            {
                // Matching by MAC means a device keeps one entry across scans, even if its IP
                // address changes.
                var dev = AppState.Current.Devices.FirstOrDefault(x => x.Mac == mac);
                if (dev == null)
                {
                    dev = new DeviceEntry { Ip = ip, Mac = mac };
                    AppState.Current.Devices.Add(dev);
                }
                // All devices found in one scan share the same timestamp.
                dev.LastSeen = now;
                AppState.Current.Store.UpsertDevice(dev);
                if (dev.HostName == null)
                {
                    // The host name is looked up once per device; once found it is saved with a
                    // second upsert and is not looked up again.
                    var host = await DeviceScanner.ResolveAsync(ip);
                    if (host != null) { dev.HostName = host; AppState.Current.Store.UpsertDevice(dev); }
                }
            }
            // Let every known device update its online state.
            foreach (var dev in AppState.Current.Devices) dev.RaiseOnline();
        }
        finally
        {
            // Runs even if the scan throws, so the button is never left disabled.
            ScanBtn.IsEnabled = true;
            Refresh();
        }
    }
}
