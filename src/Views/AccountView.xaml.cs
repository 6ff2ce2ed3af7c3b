/*
 * Shows the email and plan from AccountService.Current, offers plan management, plan change and
 * sign-out, and redraws whenever the service raises PropertyChanged.
 */
using System.Windows;
using System.Windows.Controls;
using Belvozo.Services.Account;

namespace Belvozo.Views;

/// <summary>The main window's account page, for a signed-in, active account.</summary>
public partial class AccountView : UserControl, IRefreshable
{
    private readonly AccountService _account = AccountService.Current;

    public AccountView()
    {
        InitializeComponent();
        // Subscribed only while loaded, so an unloaded view is not kept alive by the service and a
        // reload does not add the handler twice.
        Loaded += (_, _) => { _account.PropertyChanged += OnChanged; Refresh(); };
        Unloaded += (_, _) => _account.PropertyChanged -= OnChanged;
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    public void Refresh()
    {
        EmailText.Text = _account.Email ?? "Not signed in";
        PlanText.Text = _account.PlanText;
        // An error shown by Manage is cleared on the next refresh.
        ErrorText.Text = "";
    }

    private async void Manage_Click(object sender, RoutedEventArgs e)
    {
        try { await _account.OpenManageSubscriptionAsync(); }
        catch (ApiException ex) { ErrorText.Text = ex.Message; }
    }

    private void ChangePlan_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).ShowSubscribe();

    private async void SignOut_Click(object sender, RoutedEventArgs e) => await _account.SignOutAsync();
}
