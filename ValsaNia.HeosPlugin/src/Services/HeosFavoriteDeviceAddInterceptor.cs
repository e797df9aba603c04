using ValsaNia.Contracts.Features.FavoriteDevices;
using System.Threading;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services;

/// <summary>
/// Intercepts favorite-device additions to require HEOS account credentials.
/// When none are on file (e.g. first-launch onboarding) it blocks until the user
/// either supplies an email/password or explicitly presses Skip.
/// </summary>
internal class HeosFavoriteDeviceAddInterceptor : IFavoriteDeviceAddInterceptor
{
    private HeosAccountService _accountService;

    public HeosFavoriteDeviceAddInterceptor(HeosAccountService accountService)
    {
        _accountService = accountService;
    }

    public Task<bool> BeforeAddAsync(FavoriteDevice candidate, CancellationToken cancellationToken)
    {
        // Only HEOS favorites are gated; every other provider is allowed through untouched.
        if (candidate.Provider != "HeosFeature")
            return Task.FromResult(true);

        if (_accountService.HasCredentials())
            return Task.FromResult(true);

        // Without a WPF application there is no way to prompt, so the add proceeds without
        // credentials.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return Task.FromResult(true);

        // Invoke blocks the caller until the dialog closes, making this method synchronous despite
        // its Task return.
        return Task.FromResult(dispatcher.Invoke(() =>
        {
            var window = new Controls.HeosCredentialsPromptWindow();

            // Reuse the target device's sign-in check so the user finds out at
            // enrolment time whether the credentials they typed will work.
            if (!string.IsNullOrEmpty(candidate.HostName))
            {
                window.Validator = (email, password, ct) =>
                    ValidateAsync(candidate.HostName!, email, password, ct);
            }

            var owner = System.Windows.Application.Current?.MainWindow;
            // The window cannot own itself; with no usable owner it is centred on screen instead.
            if (owner is not null && owner != window)
                window.Owner = owner;
            else
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            // Credentials are stored only when the dialog is accepted and not skipped.
            if (window.ShowDialog() == true && !window.Skipped)
            {
                _accountService.SaveCredentials(window.Email, window.Password);
            }

            // The add is always allowed; credentials are optional and the prompt never vetoes the
            // device.
            return true;
        }));
    }

    /// <summary>
    /// Lightweight one-shot sign-in against a HEOS hostname to confirm that the
    /// supplied email/password is accepted by a real device on the network.
    /// </summary>
    private static async Task<(bool IsValid, string? Error)> ValidateAsync(
        string hostname, string username, string password, CancellationToken cancellationToken)
    {
        ValsaNia.HeosClient.Heos? client = null;
        try
        {
            // Heartbeat 0 keeps this throwaway connection from running background keep-alives; it
            // is disposed in finally.
            client = new ValsaNia.HeosClient.Heos(
                hostname,
                new ValsaNia.HeosClient.Connection.HeosConnectionOptions
                {
                    CommandTimeoutMs = 15000,
                    HeartbeatIntervalMs = 0
                });

            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            var accepted = await client.SignInAsync(username, password, cancellationToken).ConfigureAwait(false);
            return accepted
                ? (true, null)
                : (false, "HEOS rejected the email or password. Please check and try again.");
        }
        catch (Exception ex)
        {
            // Connection and protocol failures are reported to the dialog as text rather than
            // thrown.
            return (false, "Could not reach the HEOS device to validate: " + ex.Message);
        }
        finally
        {
            if (client is not null)
                await client.DisposeAsync().ConfigureAwait(false);
        }
    }
}
