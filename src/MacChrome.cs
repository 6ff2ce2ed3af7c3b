/*
 * Two window helpers for a custom-drawn UI. PasswordHint is an attached behavior: setting Watch on
 * a PasswordBox subscribes to its Loaded and PasswordChanged events. Each of those events then
 * recomputes whether the box is empty and pushes the result into HintVisibility and into a
 * template element named "hint". MacWindow sets DWM frame attributes on the native window and
 * offers close, minimize and maximize-toggle actions for caption buttons.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Belvozo
{
    /// <summary>Attached helpers: password placeholder toggling.</summary>
    public static class PasswordHint
    {
        public static readonly DependencyProperty WatchProperty =
            DependencyProperty.RegisterAttached("Watch", typeof(bool), typeof(PasswordHint),
                new PropertyMetadata(false, OnWatchChanged));

        public static readonly DependencyProperty HintVisibilityProperty =
            DependencyProperty.RegisterAttached("HintVisibility", typeof(Visibility), typeof(PasswordHint),
                new PropertyMetadata(Visibility.Visible));

        public static bool GetWatch(DependencyObject o) => (bool)o.GetValue(WatchProperty);
        public static void SetWatch(DependencyObject o, bool v) => o.SetValue(WatchProperty, v);
        public static Visibility GetHintVisibility(DependencyObject o) => (Visibility)o.GetValue(HintVisibilityProperty);
        public static void SetHintVisibility(DependencyObject o, Visibility v) => o.SetValue(HintVisibilityProperty, v);

        static void OnWatchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PasswordBox pb) return;
            // Handlers are removed before being re-added, so setting Watch to true repeatedly
            // never subscribes twice, and setting it to false leaves none attached.
            pb.PasswordChanged -= Changed;
            pb.Loaded -= Changed;
            if ((bool)e.NewValue)
            {
                pb.PasswordChanged += Changed;
                pb.Loaded += Changed;
            }
        }

        static void Changed(object sender, RoutedEventArgs e)
        {
            var pb = (PasswordBox)sender;
            // Only the length of SecurePassword is read; the hint shows when that length is zero.
            var vis = pb.SecurePassword.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            SetHintVisibility(pb, vis);
            // ApplyTemplate makes sure the template is built before FindName looks up "hint",
            // which matters on the first Loaded call.
            pb.ApplyTemplate();
            if (pb.Template?.FindName("hint", pb) is UIElement hint) hint.Visibility = vis;
        }
    }

    /// <summary>Frame tweaks and caption actions for a borderless window.
    /// Call <see cref="Apply"/> once the window handle exists.</summary>
    public static class MacWindow
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWA_BORDER_COLOR = 34;

        public static void Apply(Window w)
        {
            try
            {
                // The handle is zero until the window's source is initialized, which is why
                // MainWindow calls this from SourceInitialized.
                nint hwnd = new WindowInteropHelper(w).Handle;
                int dark = 0;
                int round = 2; // DWMWCP_ROUND
                int border = 0x00D0D0D0; // light gray (0x00BBGGRR)
                // Each call passes a 4-byte int by reference. The returned HRESULTs are ignored,
                // and any exception is swallowed, so styling never stops the window from opening.
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref border, 4);
            }
            catch { }
        }

        public static void Close(Window w) => w.Close();
        public static void Minimize(Window w) => w.WindowState = WindowState.Minimized;
        /// <summary>
        /// Toggles between Maximized and Normal; a Minimized window goes to Maximized.
        /// </summary>
        public static void Zoom(Window w) =>
            w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
