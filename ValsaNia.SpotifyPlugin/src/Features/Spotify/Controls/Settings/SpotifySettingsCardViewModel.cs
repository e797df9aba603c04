/*
 * Backs the Spotify settings card with one login button whose action follows the service state. It
 * disconnects when the service is authenticated, retries a session restore when the service
 * reports NotConnected, and otherwise starts an interactive login. A busy flag blocks re-entry and
 * disables both commands while work runs. Errors, whether from this card or from
 * SpotifyErrorOccured notifications, fill the error properties. Authentication change events
 * refresh the bound state and, after a login started here succeeds, select Spotify as the music
 * component.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Presentation;
using ValsaNia.SpotifyPlugin.Features.Spotify.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;

internal sealed class SpotifySettingsCardViewModel : ObservableModel, INotificationListner<SpotifyErrorOccured>, IDisposable
{
    private readonly ISpotifyService service;
    private readonly IControlledAudioComponentSelectionService selection;
    private readonly IDispatcherService dispatcher;
    private readonly INotificationService notifications;
    private bool selectOnAuthentication;
    private bool busy;
    private bool disposed;

    public SpotifySettingsCardViewModel(
        ISpotifyService service,
        IControlledAudioComponentSelectionService selection,
        IDispatcherService dispatcher,
        INotificationService notifications)
    {
        this.service = service;
        this.selection = selection;
        this.dispatcher = dispatcher;
        this.notifications = notifications;

        LoginCommand = new ActionCommand(async () => await ConnectAsync(), () => !busy);
        ForgetCommand = new ActionCommand(service.ClearTokens, () => !busy);
        service.AuthenticationChanged += AuthenticationChanged;
        notifications.RegisterListener(this, true);
    }

    public bool IsConnected => service.IsAuthenticated;
    public bool CanRetry => service.Status == SpotifyServiceStatus.NotConnected;
    /// <summary>
    /// Authentication wins over retry: an authenticated service shows "Disconnect Spotify" whatever
    /// its status, and only an unauthenticated service whose status is not NotConnected shows
    /// "Connect to Spotify".
    /// </summary>
    public string LoginButtonText => IsConnected ? "Disconnect Spotify" : CanRetry ? "Retry connection" : "Connect to Spotify";
    public string LastErrorMessage { get; private set; } = "";
    public string LastErrorType { get; private set; } = "";
    public bool HasError { get; private set; }
    public ActionCommand LoginCommand { get; }
    public ActionCommand ForgetCommand { get; }

    public async Task ConnectAsync()
    {
        if (busy || disposed)
        {
            return;
        }

        busy = true;
        // Refresh runs after busy is set so both commands re-evaluate their !busy predicate and
        // disable during the call.
        Refresh();
        ClearError();
        try
        {
            if (IsConnected)
            {
                service.ClearTokens();
            }
            else if (CanRetry)
            {
                await service.TryRestoreSessionAsync();
            }
            else
            {
                // Only an interactive login arms automatic selection; disconnecting or retrying
                // leaves the current music component alone.
                selectOnAuthentication = true;
                await service.StartLoginAsync();
            }
        }
        catch (Exception ex)
        {
            // Disarmed so that a later authentication change, not caused by this failed login,
            // does not switch the selection.
            selectOnAuthentication = false;
            await HandleNotification(new SpotifyErrorOccured(ex));
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    /// <summary>
    /// The handler is async void because it handles an event; its work runs through the dispatcher,
    /// and the disposed check covers events that arrive after Dispose.
    /// </summary>
    private async void AuthenticationChanged(object? sender, bool connected)
        => await dispatcher.InvokeAsync(async () =>
        {
            if (disposed)
            {
                return;
            }

            Refresh();
            if (connected)
            {
                ClearError();
            }

            bool selectSpotify = connected && selectOnAuthentication;
            // The flag is consumed on every authentication change, so one login selects Spotify at
            // most once and a disconnect also disarms it.
            selectOnAuthentication = false;
            if (!selectSpotify)
            {
                return;
            }
            try
            {
                // This string is the Id that SpotifyAudioComponent sets for itself.
                await selection.SelectAsync(
                    AudioComponentType.Music,
                    "ValsaNia.SpotifyPlugin.Features.Spotify");
            }
            catch (Exception ex)
            {
                await HandleNotification(new SpotifyErrorOccured(ex));
            }
        });

    public Task HandleNotification(SpotifyErrorOccured notification)
    {
        // Only the short type name is kept: System.Net.Http.HttpRequestException becomes
        // HttpRequestException, and a name without dots stays whole.
        LastErrorType = notification.ExceptionType.Split('.').Last();
        LastErrorMessage = notification.Message;
        HasError = true;
        RefreshError();
        return Task.CompletedTask;
    }

    public void ClearError()
    {
        HasError = false;
        LastErrorMessage = LastErrorType = "";
        RefreshError();
    }
    private void RefreshError()
    {
        Changed(nameof(HasError));
        Changed(nameof(LastErrorType));
        Changed(nameof(LastErrorMessage));
    }
    private void Refresh()
    {
        Changed(nameof(IsConnected));
        Changed(nameof(CanRetry));
        Changed(nameof(LoginButtonText));
        LoginCommand.Refresh();
        ForgetCommand.Refresh();
    }

    /// <summary>
    /// Setting disposed first makes any dispatcher callback that is already queued return without
    /// touching the view.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        service.AuthenticationChanged -= AuthenticationChanged;
        notifications.UnregisterListener(this);
    }
}
