/*
 * Lists the shared alerts from AppState.Current, zeroes the unread count on each refresh, and
 * opens the firewall view for the app behind a chosen alert.
 */
using System.Windows;
using System.Windows.Controls;
using Belvozo.Services;

namespace Belvozo.Views;

public partial class AlertsView : UserControl, IRefreshable
{
    public AlertsView()
    {
        InitializeComponent();
        DataContext = AppState.Current;
    }

    public void Refresh()
    {
        AppState.Current.UnreadAlerts = 0;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
        => AppState.Current.ClearAlerts();

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (List.SelectedItem is not AlertEntry entry) return;
        // Cleared at once so choosing the same alert again raises another selection change.
        List.SelectedItem = null;
        var app = AppState.Current.FindApp(entry.AppKey);
        if (app is not null)
            (Window.GetWindow(this) as MainWindow)?.ShowFirewallFor(app);
    }
}
