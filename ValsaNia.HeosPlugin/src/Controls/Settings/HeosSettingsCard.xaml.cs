using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ValsaNia.HeosPlugin.Features.HeosSupport.Services;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Controls.Settings;

/// <summary>
/// HEOS Account card. Bound to <see cref="HeosAccountService"/> directly so any
/// edit goes through the same sign-in / sign-out flow.
/// </summary>
public partial class HeosSettingsCard : UserControl
{
    private readonly HeosAccountService _accountService;
    private readonly IHeosSignInCoordinator _signInCoordinator;

    public HeosSettingsCard(HeosAccountService accountService, IHeosSignInCoordinator signInCoordinator)
    {
        _accountService = accountService;
        _signInCoordinator = signInCoordinator;

        InitializeComponent();

        UpdateUi();
        _accountService.CredentialsChanged += OnCredentialsChanged;
        // Detaches on Unload so the service does not keep this card alive or update controls that
        // are no longer shown.
        Unloaded += (_, _) => _accountService.CredentialsChanged -= OnCredentialsChanged;
    }

    /// <summary>
    /// CredentialsChanged may be raised off the UI thread; Invoke marshals UpdateUi onto the
    /// dispatcher and blocks the raiser until it finishes.
    /// </summary>
    private void OnCredentialsChanged(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(UpdateUi);
    }

    private void UpdateUi()
    {
        var credentials = _accountService.GetCredentials();
        // Stored credentials with an empty username count as signed out.
        var isSignedIn = credentials is not null && !string.IsNullOrEmpty(credentials.Username);

        SignedInPanel.Visibility = isSignedIn ? Visibility.Visible : Visibility.Collapsed;
        CredentialEntryPanel.Visibility = isSignedIn ? Visibility.Collapsed : Visibility.Visible;
        SignInButton.Visibility = isSignedIn ? Visibility.Collapsed : Visibility.Visible;
        SignOutButton.Visibility = isSignedIn ? Visibility.Visible : Visibility.Collapsed;

        if (isSignedIn)
        {
            SignedInEmailText.Text = credentials!.Username;
            // Don't leave stale entered values visible behind the signed-in panel — clear them
            // so that if the user signs out and back in later the form starts fresh.
            EmailTextBox.Text = string.Empty;
            PasswordBox.Password = string.Empty;
        }
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailTextBox.Text.Trim();
        var password = PasswordBox.Password;

        StatusMessageText.Visibility = Visibility.Collapsed;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            ShowStatus("Enter your HEOS email and password.", isError: true);
            return;
        }

        SignInButton.IsEnabled = false;
        try
        {
            var result = await _signInCoordinator.SignInAsync(email, password, CancellationToken.None);
            // This case is checked before AnySucceeded, so credentials are saved without any
            // device accepting them.
            if (result.NoDevicesAvailable)
            {
                // No device applied this time. Persist so the credentials can be validated
                // once a HEOS device connects.
                _accountService.SaveCredentials(email, password);
                ShowStatus("Saved. Credentials will be validated when a HEOS device connects.", isError: false);
                return;
            }

            if (result.AnySucceeded)
            {
                // Persist only on success so a mistyped password isn't stored.
                _accountService.SaveCredentials(email, password);
                ShowStatus($"Signed in successfully ({result.SucceededCount}/{result.AttemptedCount} device(s)).", isError: false);
                return;
            }

            // Reached when devices were attempted and none accepted; nothing is saved.
            ShowStatus("Sign-in failed: HEOS rejected the email or password. Credentials were not saved.", isError: true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Sign-in failed: {ex.Message}", isError: true);
        }
        finally
        {
            SignInButton.IsEnabled = true;
            UpdateUi();
        }
    }

    /// <summary>
    /// Local credentials are cleared whether or not the devices report an error, so the card always
    /// ends up signed out.
    /// </summary>
    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        StatusMessageText.Visibility = Visibility.Collapsed;
        SignOutButton.IsEnabled = false;
        try
        {
            await _signInCoordinator.SignOutAllConnectedAsync(CancellationToken.None);
            _accountService.ClearCredentials();
            ShowStatus("Signed out.", isError: false);
        }
        catch (Exception ex)
        {
            ShowStatus($"Sign-out reported an error: {ex.Message}", isError: true);
            // Cleared after the message is shown; CredentialsChanged then refreshes the panels,
            // but the status text stays visible.
            _accountService.ClearCredentials();
        }
        finally
        {
            SignOutButton.IsEnabled = true;
            UpdateUi();
        }
    }

    private void ShowStatus(string message, bool isError)
    {
        StatusMessageText.Text = message;
        StatusMessageText.Visibility = Visibility.Visible;
        StatusMessageText.Foreground = (System.Windows.Media.Brush)
            FindResource(isError ? "ErrorBrush" : "SystemFillColorSuccessBrush");
    }

    private void HeosRegistrationHyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Best-effort: if the system can't launch a browser, the user can copy the URL
            // manually. There's no useful error to surface inside the card.
        }

        e.Handled = true;
    }
}
