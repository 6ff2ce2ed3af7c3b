using System.Windows;
using System.Windows.Input;

namespace Belvozo.Views;

/// <summary>
/// The mini window: a small graph strip showing total traffic over the last two minutes.
/// </summary>
public partial class MiniWindow : Window
{
    public MiniWindow()
    {
        InitializeComponent();
        DataContext = AppState.Current;
        Loaded += (_, _) =>
        {
            // Top-right corner of the work area.
            var work = SystemParameters.WorkArea;
            Left = work.Right - Width - 12;
            Top = work.Top + 12;
            Redraw();
        };
        AppState.Current.Ticked += Redraw;
        // Unsubscribe on close, because AppState.Current holds a reference to this window through
        // Ticked and would keep redrawing it after it closes.
        Closed += (_, _) => AppState.Current.Ticked -= Redraw;
    }

    private void Redraw()
    {
        // 120 one-second samples cover the two-minute span that is passed to the graph.
        var (dl, ul) = AppState.Current.TotalSeconds.Snapshot(120);
        Graph.SetData(dl, ul, TimeSpan.FromMinutes(2));
    }

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { ((App)Application.Current).ShowMain(); return; }
        try { DragMove(); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
