/*
 * Lists every app from AppState with per-row allow, block and reset buttons, plus bulk actions and
 * a button that opens the ask popup. Rows go through a view sorted by name, filtered by a state
 * tag from radio buttons and by the search text, both combined in the one predicate built by
 * ApplyFilter. Live filtering on State hides or shows rows when a decision changes an app's state.
 * The pending button follows the ask queue count.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Belvozo.Views;

public partial class FirewallView : UserControl, IRefreshable
{
    /// <summary>
    /// A view over the shared Apps collection, so sorting and filtering here leave other views of
    /// it untouched.
    /// </summary>
    private readonly ListCollectionView _view;
    /// <summary>
    /// Any tag other than allowed, blocked or ask shows every state.
    /// </summary>
    private string _filter = "all";

    public FirewallView()
    {
        InitializeComponent();
        DataContext = AppState.Current;
        _view = new ListCollectionView(AppState.Current.Apps)
        {
            IsLiveSorting = true,
            IsLiveFiltering = true,
        };
        _view.SortDescriptions.Add(new SortDescription(nameof(AppEntry.Name), ListSortDirection.Ascending));
        // For example, with the "blocked" filter on, clicking Allow makes the row drop out at
        // once.
        _view.LiveFilteringProperties.Add(nameof(AppEntry.State));
        AppList.ItemsSource = _view;
        ApplyFilter();
        AppState.Current.AskQueue.CollectionChanged += (_, _) => UpdatePending();
        UpdatePending();
    }

    public void Refresh() => UpdatePending();   // list re-filters itself through the binding

    private void UpdatePending()
    {
        int n = AppState.Current.AskQueue.Count;
        PendingBtn.Content = n == 0 ? "No pending requests" : $"Pending ({n})";
        PendingBtn.IsEnabled = n > 0;
    }

    /// <summary>Selects an app row and scrolls it into view (from the menu's drill-down).</summary>
    public void Select(AppEntry app)
    {
        AppList.SelectedItem = app;
        AppList.ScrollIntoView(app);
    }

    private void ApplyFilter()
    {
        // The text is captured when the filter is built, so each keystroke assigns a new
        // predicate, which makes the view re-filter.
        string q = Search.Text.Trim();
        _view.Filter = o =>
        {
            if (o is not AppEntry a) return false;
            // Rows with no path, or a path without a backslash, are hidden under every filter and
            // search.
            if (string.IsNullOrEmpty(a.Path) || !a.Path.Contains('\\')) return false;
            bool stateOk = _filter switch
            {
                "allowed" => a.State == FirewallState.Allowed,
                "blocked" => a.State == FirewallState.Blocked,
                "ask" => a.State == FirewallState.Ask,
                _ => true,
            };
            // Case-insensitive, so "fire" matches a name or path containing "Firefox".
            bool searchOk = string.IsNullOrEmpty(q) ||
                a.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                a.Path.Contains(q, StringComparison.OrdinalIgnoreCase);
            return stateOk && searchOk;
        };
    }

    private void Filter_Checked(object? s, RoutedEventArgs e)
    {
        // A Checked event raised while InitializeComponent is still running finds AppList unset
        // and is ignored, so its tag is not stored.
        if (s is RadioButton rb && rb.Tag is string tag && AppList != null)
        {
            _filter = tag;
            ApplyFilter();
        }
    }

    private void Search_TextChanged(object? s, TextChangedEventArgs e) => ApplyFilter();

    private void Allow_Click(object? s, RoutedEventArgs e)
    {
        // Each row's button carries that row's AppEntry in its Tag.
        if ((s as Button)?.Tag is AppEntry a) AppState.Current.Decide(a, true, remember: true);
    }
    private void Block_Click(object? s, RoutedEventArgs e)
    {
        if ((s as Button)?.Tag is AppEntry a) AppState.Current.Decide(a, false, remember: true);
    }
    private void Reset_Click(object? s, RoutedEventArgs e)
    {
        if ((s as Button)?.Tag is AppEntry a) AppState.Current.ResetRule(a);
    }
    private void Pending_Click(object? s, RoutedEventArgs e)
    {
        if (AppState.Current.AskQueue.FirstOrDefault() != null)
            ((App)Application.Current).ShowAsk();
    }
    private void AllowAll_Click(object? s, RoutedEventArgs e) => AppState.Current.AllowAllKnown();
    private void ResetAll_Click(object? s, RoutedEventArgs e)
    {
        // MacAlert returns 0 for "Remove", and 1 for "Cancel" or when the dialog is dismissed, so
        // only an explicit Remove clears the rules.
        if (MacAlert.ShowEx(null, "Remove all NetConnector firewall rules?",
                "Apps will be asked again the next time they connect.", destructive: 0,
                "Remove", "Cancel") == 0)
            AppState.Current.ClearAllRules();
    }
}
