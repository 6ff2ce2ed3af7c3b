/*
 * Code-behind for the main shell window. It binds to the shared AppState and keeps the header
 * badge, account chip and status text in sync through PropertyChanged handlers. When a navigation
 * radio button is checked, it swaps the matching page into Host, creating each page once and
 * caching it. Closing goes through OnClosing, where a close started by the user becomes a hide
 * when tray mode is on; any other close exits the app.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Belvozo.Services.Account;
using Belvozo.Views;

namespace Belvozo
{
    public partial class MainWindow
    {
        /// <summary>
        /// Set by the close button or the system close command. OnClosing reads it to choose
        /// between hiding and exiting, and clears it after hiding.
        /// </summary>
        private bool _userClose;
        /// <summary>
        /// Page views cached by navigation key, so each page keeps its state when the user
        /// navigates away and back.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, UserControl> _views = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = AppState.Current;
            AppState.Current.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppState.UnreadAlerts)) UpdateBadge();
                if (e.PropertyName == nameof(AppState.AskMode)) UpdateStatus();
            };
            AccountService.Current.PropertyChanged += (_, _) => UpdateAccount();
            UpdateBadge();
            UpdateAccount();
            UpdateStatus();
            // Nav_Checked is called directly with NavGraph to load the initial page and title.
            Nav_Checked(NavGraph, new RoutedEventArgs());

            SourceInitialized += (_, _) =>
            {
                // Intercept the native system menu so Alt+F4 routes through OnClosing,
                // which keeps the tray icon alive when the setting is on.
                var src = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                src?.AddHook(WndProc);
                MacWindow.Apply(this);
            };
            StateChanged += (_, _) =>
                Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            Activated += (_, _) => SetLightsActive(true);
            Deactivated += (_, _) => SetLightsActive(false);
        }

        private void SetLightsActive(bool active)
        {
            // Every Button that shares BtnClose's parent panel is dimmed to 35% opacity while the
            // window is inactive.
            foreach (var btn in ((Panel)BtnClose.Parent).Children.OfType<Button>())
                btn.Opacity = active ? 1 : 0.35;
        }

        private void UpdateBadge() =>
            Badge.Visibility = AppState.Current.UnreadAlerts > 0 ? Visibility.Visible : Visibility.Collapsed;

        private void UpdateAccount()
        {
            var a = AccountService.Current;
            AvatarText.Text = a.Initial;
            AccountEmail.Text = a.Email ?? "Sign in";
            AccountPlan.Text = a.PlanText;
        }

        private void UpdateStatus()
        {
            bool ask = AppState.Current.AskMode;
            StatusText.Text = ask ? "Ask to Connect" : "Click to Block";
            StatusDot.Fill = (Brush)FindResource(ask ? "Accent" : "Ok");
        }

        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CLOSE = 0xF060;

        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // The low four bits of wParam are masked off before the comparison with SC_CLOSE, as
            // Win32 requires for WM_SYSCOMMAND. handled stays false and zero is returned, so the
            // message still goes on to default handling.
            if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CLOSE)
                _userClose = true;
            return IntPtr.Zero;
        }

        /// <summary>Header account chip — jump to the account/login page.</summary>
        private void Account_Click(object sender, RoutedEventArgs e) => NavAccount.IsChecked = true;

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _userClose = true;
            Close();
        }

        private void Min_Click(object sender, RoutedEventArgs e) => MacWindow.Minimize(this);
        private void Zoom_Click(object sender, RoutedEventArgs e) => MacWindow.Zoom(this);

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb || Host is null) return;
            // Radio buttons are named "Nav" plus the page key, so NavFirewall gives "Firewall";
            // the Tag holds the title text.
            string key = rb.Name.Substring(3); // strip "Nav"
            TitleText.Text = (string)rb.Tag;
            if (!_views.TryGetValue(key, out var view))
            {
                // Any key not listed here, including "Settings", builds a SettingsView.
                view = key switch
                {
                    "Graph" => new GraphView(),
                    "Firewall" => new FirewallView(),
                    "Usage" => new UsageView(),
                    "Things" => new ThingsView(),
                    "Alerts" => new AlertsView(),
                    "Account" => new AccountView(),
                    _ => new SettingsView()
                };
                _views[key] = view;
            }
            Host.Content = view;
            // Opening alerts clears the unread count; the constructor's handler refreshes the
            // badge when AppState reports that change.
            if (key == "Alerts") AppState.Current.UnreadAlerts = 0;
            // Refresh runs on every visit, not only when the view is first created.
            if (view is IRefreshable r) r.Refresh();
        }

        /// <summary>Called from connection detail / alerts to jump to Firewall with a selection.</summary>
        public void ShowFirewallFor(AppEntry app)
        {
            // Checking the button runs Nav_Checked, which creates and caches the view, so the
            // lookup below finds it.
            NavFirewall.IsChecked = true;
            if (_views.TryGetValue("Firewall", out var v) && v is FirewallView fv) fv.Select(app);
        }

        /// <summary>Called when the account window is asked for while the account is active.</summary>
        public void ShowAccountPage() => NavAccount.IsChecked = true;

        private void ExpiryAction_Click(object sender, RoutedEventArgs e) => (Application.Current as App)?.HandleExpiryAction();

        protected override void OnClosing(CancelEventArgs e)
        {
            var app = (App)Application.Current;
            // Via the red light or the system close command only, and only when the
            // user chose to keep the tray icon — otherwise quit normally.
            if (_userClose && AppState.Current.MinimizeToTray && !app.IsExiting)
            {
                // The flag is reset so a later programmatic close is not taken for a user one, and
                // the close is cancelled so the window only hides.
                _userClose = false;
                e.Cancel = true;
                Hide();
                return;
            }
            // Every close that is not turned into a hide shuts the whole app down through ExitApp.
            base.OnClosing(e);
            app.ExitApp();
        }
    }
}
