/*
 * Drives the account dialog: one window that swaps between sign-in, sign-up, password reset,
 * subscription and device-limit panels according to the shared AccountService state. Button
 * handlers call the service through Busy, then re-read its state to decide whether to close or
 * show another panel. StateChanged events from the service re-run the same choice, except while
 * the payment poll is running. After checkout opens, a timer refreshes the account every 4 seconds
 * for up to 20 minutes and closes the window once the subscription counts as done.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Belvozo.Services.Account;

namespace Belvozo.Views;

public partial class AccountWindow : Window
{
    /// <summary>
    /// Each value maps to exactly one panel that Show makes visible while collapsing the others.
    /// </summary>
    private enum Page { SignIn, SignUp, Forgot, Subscribe, Devices }

    /// <summary>
    /// Shared service instance, so the handler added in the constructor must be removed on Closed
    /// or the service keeps calling into a closed window.
    /// </summary>
    private readonly AccountService _account = AccountService.Current;
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Deadline for polling, set to 20 minutes after checkout opens; with a 4-second tick that is
    /// about 300 refreshes.
    /// </summary>
    private DateTime _pollUntil;
    /// <summary>
    /// When true, an Active account shows the Subscribe panel instead of closing the window.
    /// </summary>
    private readonly bool _upgrade;

    public AccountWindow(bool upgrade = false)
    {
        _upgrade = upgrade;
        InitializeComponent();
        SourceInitialized += (_, _) => MacWindow.Apply(this);

        // While the payment page is open we look (politely) for a subscription
        // change every few seconds. The server's view is the only thing that
        // matters.
        _poll = new DispatcherTimer(TimeSpan.FromSeconds(4), DispatcherPriority.Background,
            async (_, _) => await PollAsync(), Dispatcher);

        // Subscribed before ShowForState so a state change during setup is not missed.
        _account.StateChanged += OnStateChanged;
        Closed += (_, _) => { _account.StateChanged -= OnStateChanged; _poll.Stop(); };

        ShowForState();
    }

    public void ShowForState()
    {
        switch (_account.State)
        {
            case AccountState.SignedOut: Show(Page.SignIn); break;
            case AccountState.DeviceLimit: Show(Page.Devices); break;
            case AccountState.NeedsSubscription: Show(Page.Subscribe); break;
            case AccountState.Active:
                // Upgrade mode lets someone already signed in manage their plan.
                if (_upgrade) Show(Page.Subscribe); else Close();
                break;
        }
    }

    private void OnStateChanged()
    {
        // Outside upgrade mode, becoming Active is the goal, so the window closes whatever panel
        // is showing.
        if (_account.State == AccountState.Active && !_upgrade)
        {
            _poll.Stop();
            Close();
            return;
        }
        // While polling, Show is skipped because it would hide the Waiting indicator and reset the
        // Subscribe button mid-payment.
        if (!_poll.IsEnabled) ShowForState();
    }

    // ---- Pages ------------------------------------------------------------

    private void Show(Page page)
    {
        PageSignIn.Visibility = page == Page.SignIn ? Visibility.Visible : Visibility.Collapsed;
        PageSignUp.Visibility = page == Page.SignUp ? Visibility.Visible : Visibility.Collapsed;
        PageForgot.Visibility = page == Page.Forgot ? Visibility.Visible : Visibility.Collapsed;
        PageSubscribe.Visibility = page == Page.Subscribe ? Visibility.Visible : Visibility.Collapsed;
        PageDevices.Visibility = page == Page.Devices ? Visibility.Visible : Visibility.Collapsed;
        SetError(null);
        SetInfo(null);

        // The pattern binds as page is (Subscribe or Devices), so the footer shows only on those
        // two panels and only when signed in.
        bool signedIn = _account.IsSignedIn
            && page is Page.Subscribe or Page.Devices;
        SignedInFooter.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignedInAs.Text = "Signed in as " + _account.Email;

        switch (page)
        {
            case Page.SignIn:
                Heading.Text = "Sign in to NetConnector";
                Subtitle.Text = "One subscription for NetConnector on your PC and Mac.";
                Focus(SignInEmail);
                break;

            case Page.SignUp:
                Heading.Text = "Create your NetConnector account";
                Subtitle.Text = "Try every feature free for 7 days.";
                // Carries over the email typed on the sign-in panel, but never overwrites one
                // already entered here.
                if (SignUpEmail.Text == "") SignUpEmail.Text = SignInEmail.Text;
                Focus(SignUpEmail);
                break;

            case Page.Forgot:
                Heading.Text = "Reset your password";
                Subtitle.Text = "We'll email you a 6-digit code.";
                if (ForgotEmail.Text == "") ForgotEmail.Text = SignInEmail.Text;
                Focus(ForgotEmail);
                break;

            case Page.Subscribe:
                var e = _account.Entitlement;
                // Only an account that once had a trial and is no longer active gets the
                // trial-ended heading; everyone else sees the plain subscribe heading.
                Heading.Text = e.TrialUntil is not null && !e.Active
                    ? "Your free trial has ended"
                    : "Subscribe to NetConnector";
                Subtitle.Text = "Keep Ask to Connect and your network history on your PC and Mac.";
                Waiting.Visibility = Visibility.Collapsed;
                SubscribeBtn.IsEnabled = true;
                break;

            case Page.Devices:
                Heading.Text = $"NetConnector is on {_account.MaxDevices} computers";
                Subtitle.Text = "Remove one to use NetConnector on this PC. You can add it back later.";
                DeviceList.ItemsSource = _account.Devices;
                break;
        }
    }

    /// <summary>
    /// Queued at Input priority instead of focusing at once, so it runs after the Visibility
    /// changes made in Show have been processed and the target can take focus.
    /// </summary>
    private static void Focus(Control c) => c.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
    {
        c.Focus();
        Keyboard.Focus(c);
    });

    private void SetError(string? msg)
    {
        ErrorText.Text = msg ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetInfo(string? msg)
    {
        InfoText.Text = msg ?? "";
        InfoText.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    // Runs `work` with a busy state so double-clicks and Enter-mashing can't
    // send two sign-in / reset requests.
    private async Task Busy(Button button, Func<Task> work)
    {
        // The original content is kept so the finally block can restore it after the placeholder.
        var label = button.Content;
        button.IsEnabled = false;
        button.Content = "…";
        SetError(null);
        try { await work(); }
        catch (Exception ex) { SetError(ex.Message); }
        finally { button.IsEnabled = true; button.Content = label; }
    }

    // ---- Sign in ----------------------------------------------------------

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (!Valid(SignInEmail.Text, SignInPassword.Password, false)) return;
        await Busy(SignInBtn, () => _account.SignInAsync(SignInEmail.Text.Trim(), SignInPassword.Password));
        // Runs even when sign-in threw; AfterSignIn returns early if no one is signed in.
        AfterSignIn();
    }

    private void Terms_Click(object sender, RoutedEventArgs e)
        => AccountService.OpenUrl(LicenseKeys.TermsUrl);

    private async void SignUp_Click(object sender, RoutedEventArgs e)
    {
        // Returning before Valid means no error line is shown; focus moving to the box is the only
        // cue.
        if (AgreeTerms.IsChecked != true) { AgreeTerms.Focus(); return; }
        if (!Valid(SignUpEmail.Text, SignUpPassword.Password, true)) return;
        await Busy(SignUpBtn, () => _account.SignUpAsync(SignUpEmail.Text.Trim(), SignUpPassword.Password));
        AfterSignIn();
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        // The password argument is non-empty and newPassword is false, so only the email rules can
        // fail here.
        if (!Valid(ForgotEmail.Text, "........", false)) return;
        bool ok = false;
        // The flag is set only after the request completes without throwing, so a failed send
        // leaves the panel unchanged.
        await Busy(SendCodeBtn, async () => { await _account.SendResetCodeAsync(ForgotEmail.Text.Trim()); ok = true; });
        if (!ok) return;
        SetInfo("If an account exists for that email, a code is on its way. Check your inbox.");
        ResetFields.Visibility = Visibility.Visible;
        SendCodeBtn.Content = "Send Again";
        // Looking up the Button type key fetches the implicit default button style.
        SendCodeBtn.Style = (Style)FindResource(typeof(Button)); // demote to secondary
        Focus(ResetCode);
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Only the trimmed length is checked, so "12345 " is rejected and any six characters pass.
        if (ResetCode.Text.Trim().Length != 6)
        {
            SetError("Enter the 6-digit code from the email."); return;
        }
        if (!Valid(ForgotEmail.Text, ResetPassword.Password, true)) return;
        await Busy(ResetBtn, () => _account.ResetPasswordAsync(
            ForgotEmail.Text.Trim(), ResetCode.Text.Trim(), ResetPassword.Password));
        AfterSignIn();
    }

    private void AfterSignIn()
    {
        // Covers the case where the awaited call failed inside Busy and left the user signed out.
        if (!_account.IsSignedIn) return;
        if (_account.State == AccountState.Active) Close();
        else ShowForState();
    }

    private bool Valid(string email, string password, bool newPassword)
    {
        email = email.Trim();
        if (email.Length < 5 || !email.Contains('@') || !email.Contains('.'))
        {
            SetError("Enter a valid email address."); return false;
        }
        // Length rule applies only to new passwords, so existing short passwords can still sign
        // in; the empty check below catches the sign-in case.
        if (newPassword && password.Length < 8)
        {
            SetError("Use at least 8 characters for your password."); return false;
        }
        if (password.Length == 0) { SetError("Enter your password."); return false; }
        return true;
    }

    private void Password_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter on each password box triggers the matching panel's submit handler; other boxes are
        // ignored.
        if (sender == SignInPassword) SignIn_Click(sender, e);
        else if (sender == SignUpPassword) SignUp_Click(sender, e);
        else if (sender == ResetPassword) Reset_Click(sender, e);
    }

    private void ShowSignIn_Click(object sender, RoutedEventArgs e) => Show(Page.SignIn);
    private void ShowSignUp_Click(object sender, RoutedEventArgs e) => Show(Page.SignUp);
    private void ShowForgot_Click(object sender, RoutedEventArgs e) => Show(Page.Forgot);

    // ---- Billing ----------------------------------------------------------

    private async void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        // Anything but a checked yearly option, including an indeterminate state, selects monthly.
        string plan = PlanYearly.IsChecked == true ? "yearly" : "monthly";
        bool opened = false;
        await Busy(SubscribeBtn, async () => { await _account.OpenCheckoutAsync(plan); opened = true; });
        if (!opened) return;

        // Give the person a few minutes to finish paying before we stop looking.
        Waiting.Visibility = Visibility.Visible;
        SubscribeBtn.Content = "Open Payment Page Again";
        // Restarting also pushes the deadline forward, so opening the payment page again gives
        // another 20 minutes.
        _pollUntil = DateTime.Now.AddMinutes(20);
        _poll.Start();
    }

    private async Task PollAsync()
    {
        // After the deadline the timer stops itself and hides the Waiting indicator on the next
        // tick.
        if (DateTime.Now > _pollUntil) { _poll.Stop(); Waiting.Visibility = Visibility.Collapsed; return; }
        await _account.RefreshAsync(false);

        // In upgrade mode the account is already Active, so closing also needs a renewing monthly
        // or yearly plan; otherwise OnStateChanged closes the window when the state turns Active.
        bool done = _upgrade
            ? _account.Entitlement?.Active == true && _account.Entitlement.WillRenew
                && _account.Entitlement.Plan is "monthly" or "yearly"
            : false; // signed-in-but-unsubscribed stays here until it pays
        if (done) { _poll.Stop(); Close(); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        SetError(null);
        // Only ApiException is caught here; the message below appears only when the refresh
        // succeeded but the account is still not Active.
        try { await _account.RefreshAsync(true); }
        catch (ApiException ex) { SetError(ex.Message); return; }

        if (_account.State != AccountState.Active)
            SetError("No active subscription yet. If you just paid, wait a few seconds and try again.");
    }

    private async void RemoveDevice_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries the device id in its Tag; a button without a string Tag is
        // ignored.
        if (sender is not Button { Tag: string id } b) return;
        await Busy(b, async () =>
        {
            await _account.RemoveDeviceAsync(id);
            // Server has freed the slot.
            await _account.RefreshAsync(true);
        });
        // The list is rebound only if the limit still applies after the refresh; if the state
        // moved on, the list is left as it is.
        if (_account.State == AccountState.DeviceLimit)
            DeviceList.ItemsSource = _account.Devices;
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Stopped first so any StateChanged raised by sign-out goes through ShowForState instead
        // of being skipped as during polling.
        _poll.Stop();
        await _account.SignOutAsync();
        Show(Page.SignIn);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
}

public sealed class PlatformGlyph : System.Windows.Data.IValueConverter
{
    public static readonly PlatformGlyph Instance = new();
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value as string == "mac" ? "\uE7F8" /* laptop */ : "\uE7F4" /* desktop */;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c)
        => throw new NotSupportedException();
}
