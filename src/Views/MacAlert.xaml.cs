using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Belvozo.Views;

/// <summary>
/// A small modal alert with a title, an optional message and a column of buttons,
/// so the app keeps one visual language.
/// </summary>
public partial class MacAlert : Window
{
    private int _result;

    private MacAlert(string title, string message, string[] buttons, int destructive)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        MessageText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        // Closing the alert without a click, for example with Escape, returns this index.
        _result = buttons.Length - 1;   // default = last button
        for (int i = 0; i < buttons.Length; i++)
        {
            // A for-loop variable is shared across iterations; the copy gives each click handler
            // its own index.
            int idx = i;
            var b = new Button
            {
                Content = buttons[i],
                Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0),
                MinHeight = 28,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // The first button is also bound to Enter.
            if (i == 0) { b.Style = (Style)FindResource("PrimaryButton"); b.IsDefault = true; }
            // A value of -1, as passed by Show, matches no button.
            if (i == destructive) b.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
            // A lone button is not made the cancel button, so Escape is not bound to it.
            if (i == buttons.Length - 1 && buttons.Length > 1) b.IsCancel = true;
            // Setting DialogResult closes the window and ends ShowDialog.
            b.Click += (_, _) => { _result = idx; DialogResult = true; };
            Buttons.Children.Add(b);
        }
        SourceInitialized += (_, _) => MacWindow.Apply(this);
    }

    /// <summary>Modal alert. Returns the clicked button index (first = primary, last when dismissed).</summary>
    public static int Show(Window? owner, string title, string message, params string[] buttons)
        => ShowEx(owner, title, message, -1, buttons);

    /// <summary>As <see cref="Show"/> but the button at <paramref name="destructive"/> gets the red treatment.</summary>
    public static int ShowEx(Window? owner, string title, string message, int destructive, params string[] buttons)
    {
        // With no buttons given, "OK" is shown, so the result is 0 rather than -1.
        if (buttons.Length == 0) buttons = new[] { "OK" };
        var w = new MacAlert(title, message, buttons, destructive);
        // Owner the alert to the active app window (never another alert), else the main
        // window if it is visible. Fall back to the screen when there is none
        // rather than owning invisible windows.
        owner ??= Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(x => x.IsActive && x is not MacAlert)
            ?? (Application.Current?.MainWindow is { IsVisible: true } main ? main : null);
        // A passed owner can be hidden. Owning to it would place the alert off-screen, so that
        // case centres on screen instead.
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.ShowDialog();
        return w._result;
    }

    private void Drag(object s, MouseButtonEventArgs e)
    {
        try { DragMove(); } catch { }
    }
}
