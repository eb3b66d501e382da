/*
 * The start window: connects to a device by address (DeviceSession), signs a user in and out
 * (AuthSession) and opens the settings, user management and firmware update windows. Protocol
 * errors that DeviceCommsErrors reports are shown as dialogs, without repeats.
 */
using System.Windows;
using BriveRen.Models;
using BriveRen.Services;

namespace BriveRen;

public partial class MainWindow : Window
{
    private DeviceSession? _session;

    public MainWindow()
    {
        InitializeComponent();
        DeviceCommsErrors.ErrorReported += (_, e) => Dispatcher.BeginInvoke(() =>
        {
            if (e.ShowDialog && DeviceCommsErrors.ShouldShowDialog(e.Message))
                MessageBox.Show(this, e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        });
        AuthSession.Current.Changed += (_, _) => ShowAccount();
        ShowAccount();
    }

    private async void ConnectButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_session is not null)
        {
            await _session.Connection.DisposeAsync();
            _session = null;
            DeviceText.Text = "—";
            ConnectButton.Content = "Connect";
            return;
        }

        ConnectButton.IsEnabled = false;
        try
        {
            _session = await DeviceSession.ConnectAsync(AddressBox.Text.Trim());
            DeviceText.Text = _session.Profile.Description;
            ConnectButton.Content = "Disconnect";
            if (_session.SensorPoller is not null)
                await _session.SensorPoller.RefreshMetadataAsync();
        }
        catch (Exception ex)
        {
            DeviceText.Text = $"{DeviceLinkFaults.Label(DeviceLinkFaults.Classify(ex))}: {ex.Message}";
        }
        finally
        {
            ConnectButton.IsEnabled = true;
        }
    }

    private void SignInButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (AuthSession.Current.IsAuthenticated)
            AuthSession.Current.SignOut();
        else if (!AuthSession.Current.TrySignIn(UsernameBox.Text.Trim(), PasswordInput.Password))
            AccountText.Text = "Wrong username or password.";
        PasswordInput.Clear();
    }

    private void ShowAccount()
    {
        var signedIn = AuthSession.Current.IsAuthenticated;
        AccountText.Text = signedIn ? AuthSession.Current.AccountLabel : string.Empty;
        SignInButton.Content = signedIn ? "Sign out" : "Sign in";
        ManageUsersButton.IsEnabled = AuthSession.Current.IsAdmin;
    }

    private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow { Owner = this };
        window.BindSession(_session);
        window.Show();
    }

    private void ManageUsersButton_OnClick(object sender, RoutedEventArgs e)
    {
        new ManageUsersWindow { Owner = this }.ShowDialog();
    }

    private void FirmwareUpdateButton_OnClick(object sender, RoutedEventArgs e)
    {
        var window = new FirmwareUpdateWindow { Owner = this };
        window.SetTarget(_session?.BuildFirmwareTarget(), _session);
        window.Show();
    }
}
