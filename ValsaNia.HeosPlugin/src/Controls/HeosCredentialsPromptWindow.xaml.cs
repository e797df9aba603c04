/*
 * Shows a dialog that collects a HEOS email and password. Save rejects a blank email or an empty
 * password. If a Validator is set, Save awaits it with both buttons disabled and keeps the dialog
 * open on rejection or exception, showing the reason in the status text. On acceptance, or when no
 * Validator is set, it stores the values and closes with DialogResult true. Skip also closes with
 * DialogResult true, so callers must read Skipped to tell the two apart.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Controls;

public partial class HeosCredentialsPromptWindow : Window
{
    public string Email { get; private set; } = string.Empty;
    public string Password { get; private set; } = string.Empty;

    /// <summary>
    /// True when the user clicked Skip instead of entering credentials.
    /// </summary>
    public bool Skipped { get; private set; }

    /// <summary>
    /// Awaited before closing to verify the entered email/password.
    /// Return <c>(true, null)</c> for acceptance; <c>(false, errorMessage)</c> for rejection;
    /// throw to surface a transient/connection error.
    /// </summary>
    public Func<string, string, CancellationToken, Task<(bool Accepted, string? ErrorMessage)>>? Validator { get; set; }

    /// <summary>
    /// Set by the Closed handler, so that Save, resuming after the awaited validator, does not set
    /// DialogResult or call Close on a window that closed in the meantime.
    /// </summary>
    private bool _isClosed;

    public HeosCredentialsPromptWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => EmailTextBox.Focus();
        Closed += (_, _) => _isClosed = true;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The email is trimmed, but the password is kept exactly as typed, so leading or trailing
        // spaces are part of it.
        var email = EmailTextBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            ShowError("Enter your HEOS email and password, or click Skip.");
            return;
        }

        if (Validator is not null)
        {
            // Disabling both buttons keeps a second Save or a Skip from running while validation
            // is pending. The finally block re-enables them on every outcome.
            SaveButton.IsEnabled = false;
            SkipButton.IsEnabled = false;
            ShowStatus("Validating credentials with HEOS...", isError: false);
            try
            {
                // With CancellationToken.None the validation cannot be cancelled. If the window
                // closes during the wait, only the _isClosed check below catches it.
                var (accepted, errorMessage) = await Validator(email, password, CancellationToken.None);
                if (!accepted)
                {
                    ShowError(errorMessage ?? "HEOS rejected the email or password.");
                    return;
                }
            }
            catch (Exception ex)
            {
                ShowError($"Could not validate credentials: {ex.Message}");
                return;
            }
            finally
            {
                SaveButton.IsEnabled = true;
                SkipButton.IsEnabled = true;
            }
        }

        if (_isClosed)
        {
            return;
        }

        Email = email;
        Password = password;
        Skipped = false;
        DialogResult = true;
        Close();
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        Skipped = true;
        DialogResult = true;
        Close();
    }

    private void ShowError(string message)
    {
        ShowStatus(message, isError: true);
    }

    private void HeosRegistrationHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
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
            // manually. There's no useful error to surface inside the dialog.
        }

        e.Handled = true;
    }

    private void ShowStatus(string message, bool isError)
    {
        StatusMessageText.Text = message;
        StatusMessageText.Visibility = Visibility.Visible;
        // Both brush keys must exist in resources reachable from this window, because FindResource
        // throws when a key is missing.
        StatusMessageText.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "ErrorBrush" : "TextFillColorSecondaryBrush");
    }
}
