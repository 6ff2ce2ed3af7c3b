/*
 * Charts download and upload traffic, either as totals over a chosen time scale or as one selected
 * app's last five minutes, next to an app list with active apps first and then the most recently
 * seen. Redraw runs on every AppState tick, on load, and on scale or selection changes, and does
 * nothing while the view is hidden. The search box replaces the list's filter.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Belvozo.Views;

public partial class GraphView : UserControl, IRefreshable
{
    private AppEntry? _filter;               // null = total
    private readonly ListCollectionView _view;
    private string _scale = "5m";            // how far back the chart reaches

    public GraphView()
    {
        InitializeComponent();
        DataContext = AppState.Current;
        _view = new ListCollectionView(AppState.Current.Apps)
        {
            IsLiveSorting = true,
            IsLiveFiltering = true
        };
        // Active apps come first, and within each group the most recently seen app is on top.
        _view.SortDescriptions.Add(new SortDescription(nameof(AppEntry.IsActive), ListSortDirection.Descending));
        _view.SortDescriptions.Add(new SortDescription(nameof(AppEntry.LastSeen), ListSortDirection.Descending));
        _view.LiveSortingProperties.Add(nameof(AppEntry.IsActive));
        _view.LiveSortingProperties.Add(nameof(AppEntry.LastSeen));
        // Only name changes re-run the filter live; path changes do not.
        _view.LiveFilteringProperties.Add(nameof(AppEntry.Name));
        AppList.ItemsSource = _view;
        AppState.Current.Ticked += Redraw;
        Loaded += (_, _) => Redraw();
    }

    public void Refresh() => Redraw();

    private void Redraw()
    {
        // Ticks keep arriving while the tab is hidden, so this skip avoids rebuilding a chart
        // nobody sees.
        if (!IsVisible) return;
        var app = AppState.Current;
        double[] dl, ul;
        TimeSpan window;
        // A selected app always shows its five-minute history and ignores the chosen scale.
        if (_filter != null)
        {
            (dl, ul) = _filter.History.Snapshot(300);   // 5 minutes
            window = TimeSpan.FromMinutes(5);
        }
        else
        {
            // Counts match the spans: 60 or 1440 samples at one per minute for 1h or 24h, 720
            // hourly samples for 30 days, and 300 per-second samples otherwise.
            switch (_scale)
            {
                case "1h":
                    (dl, ul) = app.TotalMinutes.Snapshot(60);
                    window = TimeSpan.FromHours(1);
                    break;
                case "24h":
                    (dl, ul) = app.TotalMinutes.Snapshot(1440);
                    window = TimeSpan.FromHours(24);
                    break;
                case "30d":
                    (dl, ul) = app.TotalHours.Snapshot(720);
                    window = TimeSpan.FromDays(30);
                    break;
                // "5m" and any unrecognised tag both land here.
                default:
                    (dl, ul) = app.TotalSeconds.Snapshot(300);
                    window = TimeSpan.FromMinutes(5);
                    break;
            }
        }
        Graph.SetData(dl, ul, window);
    }

    private void Scale_Checked(object? s, RoutedEventArgs e)
    {
        if (s is RadioButton rb && rb.Tag is string tag) { _scale = tag; Redraw(); }
    }

    private void AppList_SelectionChanged(object? s, SelectionChangedEventArgs e)
    {
        _filter = AppList.SelectedItem as AppEntry;
        // For example, "Chrome — last 5 minutes" for a selected app.
        GraphTitle.Text = _filter == null ? "All network activity" : _filter.Name + " — last 5 minutes";
        ClearFilter.Visibility = _filter == null ? Visibility.Collapsed : Visibility.Visible;
        Redraw();
    }

    /// <summary>
    /// Clearing the selection raises SelectionChanged, which resets the filter, the title and the
    /// chart.
    /// </summary>
    private void ClearFilter_Click(object? s, RoutedEventArgs e) => AppList.SelectedItem = null;

    private void Search_TextChanged(object? s, TextChangedEventArgs e)
    {
        string q = Search.Text.Trim();
        // A null filter shows every app, so blank search text lists them all.
        _view.Filter = string.IsNullOrEmpty(q) ? null
            : o => o is AppEntry a && (a.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                       a.Path.Contains(q, StringComparison.OrdinalIgnoreCase));
    }
}
