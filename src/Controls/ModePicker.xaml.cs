/*
 * Two-segment toggle that shows and sets the shared AppState.AskMode flag. Clicking a segment
 * writes the flag, and a change made anywhere else re-checks both segments through Sync.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Belvozo.Controls;

public partial class ModePicker : UserControl
{
    public ModePicker()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded stops the shared state's event from
        // holding this control after it leaves the tree. The Sync call here picks up changes made
        // while the control was unloaded.
        Loaded += (_, _) => { AppState.Current.PropertyChanged += OnState; Sync(); };
        Unloaded += (_, _) => AppState.Current.PropertyChanged -= OnState;
    }
    private void OnState(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(AppState.AskMode)) Sync(); }
    private void Sync()
    {
        bool ask = AppState.Current.AskMode;
        AskSeg.IsChecked = ask;
        BlockSeg.IsChecked = !ask;
    }
    private void Ask_Down(object sender, MouseButtonEventArgs e)
    { e.Handled = true; if (!AppState.Current.AskMode) AppState.Current.AskMode = true; Sync(); }
    private void Block_Down(object sender, MouseButtonEventArgs e)
    { e.Handled = true; if (AppState.Current.AskMode) AppState.Current.AskMode = false; Sync(); }
}
