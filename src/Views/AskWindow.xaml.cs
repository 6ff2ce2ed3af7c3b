/*
 * Shows the oldest request in the shared ask queue as a popup pinned to the bottom-right corner,
 * with buttons to allow, block, defer, or allow every pending request. Any change to the queue
 * runs Refresh, which redraws the head request or closes the window once the queue is empty. On
 * load the window is placed, filled and slid in, and size changes keep its corner pinned. Each
 * newly shown request starts a background host-name lookup, and its result is shown only if that
 * request is still on screen.
 */
using System.Windows;
using Belvozo.Services;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Belvozo.Views;

public partial class AskWindow : Window
{
    /// <summary>
    /// Compared by reference in Refresh to spot a new head request, and in ResolveAsync to discard
    /// lookups for requests no longer shown.
    /// </summary>
    private AskRequest? _current;
    /// <summary>
    /// Makes sure Close runs once, even if Refresh is called again while the queue is still empty.
    /// </summary>
    private bool _closed;

    public AskWindow()
    {
        InitializeComponent();
        // Place and SlideIn read ActualWidth and ActualHeight, which are only valid after layout,
        // so they wait for Loaded.
        Loaded += (_, _) =>
        {
            Place();
            Refresh();
            SlideIn();
        };
        SourceInitialized += (_, _) => MacWindow.Apply(this);
        // A named local function gives one delegate instance that the Closed handler can detach; a
        // second lambda would not match it.
        void OnQueue(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs _2) => Refresh();
        AppState.Current.AskQueue.CollectionChanged += OnQueue;
        Closed += (_, _) => AppState.Current.AskQueue.CollectionChanged -= OnQueue;
        // keep the bottom-right corner pinned as the height changes between requests
        SizeChanged += (_, _) => Place();
    }

    // Nudged ~2px past the screen's right/bottom edges so the window's
    // built-in drop shadow is the only separation from the taskbar.
    private void Place()
    {
        var area = SystemParameters.WorkArea;
        // With a work-area right edge of 1920 and a width of 360, Left becomes 1562, so 2px hang
        // past the edge.
        Left = area.Right - ActualWidth + 2;
        Top = area.Bottom - ActualHeight + 2;
    }

    // popup animation — slides in from the right edge
    private void SlideIn()
    {
        // Starts one full window-width to the right, which is entirely off-screen, and eases to
        // its resting offset of 0.
        var anim = new DoubleAnimation(ActualWidth, 0, TimeSpan.FromMilliseconds(320))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Slide.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    /// <summary>Shows the current request (first in the queue).</summary>
    public void Refresh()
    {
        var queue = AppState.Current.AskQueue;
        if (queue.Count == 0)
        {
            if (!_closed) { _closed = true; Close(); }
            return;
        }
        var req = queue[0];
        // A reference check, so Refresh calls caused by other queue changes do not start a second
        // lookup for the same head request.
        bool fresh = req != _current;
        _current = req;

        // With 3 queued requests this shows "· 1 of 3" plus the Allow All button; with 1 request
        // both are hidden.
        Counter.Text = queue.Count > 1 ? $"· 1 of {queue.Count}" : "";
        AllowAllBtn.Visibility = queue.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        AllowAllText.Text = $"Allow All {queue.Count}";

        AppIcon.Source = _current.App.Icon;
        AppName.Text = _current.App.Name;
        AppPath.Text = _current.App.Path;
        // "now" only for requests from today that are under a minute old; all others show 24-hour
        // time, such as 14:05, with no date.
        When.Text = _current.Time.Date == DateTime.Today && (DateTime.Now - _current.Time).TotalMinutes < 1
            ? "now" : _current.Time.ToString("HH:mm");
        ShowDestination(_current);

        if (fresh) _ = ResolveAsync(_current);
        Place();
    }

    private void ShowDestination(AskRequest req, string? host = null)
    {
        if (host == null)
        {
            host = AppState.Current.HostNameFor(req.RemoteAddress);
        }

        Dest.Text = host != null
            ? $"{host}  ·  {req.RemoteAddress}:{req.RemotePort} {req.Protocol}"
            : $"{req.RemoteAddress}  ·  port {req.RemotePort} {req.Protocol}";
    }

    // resolve the IP's DNS name in the background, only if it isn't already known locally
    private async Task ResolveAsync(AskRequest req)
    {
        if (AppState.Current.HostNameFor(req.RemoteAddress) != null) return;
        var lookup = DeviceScanner.ResolveAsync(req.RemoteAddress);
        // The lookup is not cancelled after 2s, but its result is ignored.
        if (await Task.WhenAny(lookup, Task.Delay(2000)) != lookup) return;   // give up after 2s
        string? resolved = await lookup;
        if (resolved != null && req == _current) ShowDestination(req, resolved);
    }

    private void Allow_Click(object s, RoutedEventArgs e) { if (_current != null) AppState.Current.Decide(_current.App, true, remember: true); }
    private void Block_Click(object s, RoutedEventArgs e) { if (_current != null) AppState.Current.Decide(_current.App, false, remember: true); }
    private void AllowAll_Click(object s, RoutedEventArgs e) => AppState.Current.DecideAllPending(true);
    private void Later_Click(object s, RoutedEventArgs e) { if (_current != null) AppState.Current.Later(_current); }

    private void Drag(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws when the left mouse button is not pressed, so that case is swallowed.
        try { DragMove(); } catch { }
    }
}
