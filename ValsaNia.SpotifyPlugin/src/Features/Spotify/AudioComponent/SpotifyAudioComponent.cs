/*
 * Presents the Spotify service to the host as an audio component whose status moves between
 * NotConnected, Connecting and Connected, publishing each change through the notification service.
 * The constructor builds a fixed set of capabilities that all share the same Spotify service.
 * Connecting and disposing reach only those capabilities that implement
 * ISpotifyAudioComponentCapability: Connect is called once the service is connected or its session
 * is restored, and Disconnect is called on dispose. Settings are shown by issuing a command keyed
 * "spotify".
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

public class SpotifyAudioComponent : IAudioComponent, IOnlineMusicService
{
    private readonly ISpotifyService _spotifyService;
    private readonly INotificationService _notificationService;
    private readonly ICommandService _commandService;

    public string Id { get; }
    public string Brand { get; }
    public string Model { get; }
    public AudioComponentStatus Status { get; private set; }
    public ICapability[] Capabilities { get; }
    public bool HasSettings => true;

    public SpotifyAudioComponent(ISpotifyService spotifyService, INotificationService notificationService, ICommandService commandService)
    {
        // The settings card selects the Spotify music component by this exact string, so the two
        // must stay equal.
        Id = "ValsaNia.SpotifyPlugin.Features.Spotify";
        Brand = "Spotify";
        Model = string.Empty;
        Status = AudioComponentStatus.NotConnected;
        _spotifyService = spotifyService;
        _notificationService = notificationService;
        _commandService = commandService;
        // Each capability receives this component and the shared Spotify service; the connect and
        // dispose paths skip any that do not implement ISpotifyAudioComponentCapability.
        Capabilities =
        [
            new SpotifyPlaybackControlCapability(this, spotifyService),
            new SpotifyPlaybackPositionControlCapability(this, spotifyService),
            new SpotifyNowPlayingUpdatesCapability(this, spotifyService, notificationService),
            new SpotifyToggleLikeSongCapability(this, spotifyService, notificationService),
            new SpotifyPlaybackDeviceSelectionCapability(this, spotifyService, notificationService),
            new SpotifyQueueCapability(this, spotifyService, notificationService),
            new SpotifyBrowseCapability(this, spotifyService),
            new SpotifySearchCapability(this, spotifyService)
        ];
    }

    public async Task StartConnecting(CancellationToken token)
    {
        // Returning here keeps a second call from connecting the capabilities twice or overlapping
        // a restore already in progress.
        if (Status is AudioComponentStatus.Connected or AudioComponentStatus.Connecting)
        {
            return;
        }
        // An already connected service needs no session restore, so Connected is reported without
        // passing through Connecting.
        if (_spotifyService.Status == SpotifyServiceStatus.Connected)
        {
            foreach (ISpotifyAudioComponentCapability capability in Capabilities.OfType<ISpotifyAudioComponentCapability>())
            {
                capability.Connect();
            }
            ChangeStatus(AudioComponentStatus.Connected);
            return;
        }
        // Connecting is reported before the await so listeners see the attempt; a false restore
        // result falls back to NotConnected.
        ChangeStatus(AudioComponentStatus.Connecting);
        if (await _spotifyService.TryRestoreSessionAsync())
        {
            foreach (ISpotifyAudioComponentCapability capability in Capabilities.OfType<ISpotifyAudioComponentCapability>())
            {
                capability.Connect();
            }
            ChangeStatus(AudioComponentStatus.Connected);
        }
        else
        {
            ChangeStatus(AudioComponentStatus.NotConnected);
        }
    }

    public Task ShowSettings()
        => _commandService.ExecuteCommand(new ShowSettingsCommand("spotify"));

    private void Disconnect()
    {
        foreach (ISpotifyAudioComponentCapability capability in Capabilities.OfType<ISpotifyAudioComponentCapability>())
        {
            capability.Disconnect();
        }
    }

    internal INotificationService NotificationService => _notificationService;

    /// <summary>
    /// A notification is sent on every call, even when the status does not change; disposing a
    /// component that never connected publishes NotConnected to NotConnected.
    /// </summary>
    private void ChangeStatus(AudioComponentStatus newStatus, Exception? error = null)
    {
        AudioComponentStatus oldStatus = Status;
        Status = newStatus;
        var notification = new AudioComponentStatusChangedNotification(this, oldStatus, newStatus, error);
        _notificationService.Notify(notification);
    }

    public void Dispose()
    {
        Disconnect();
        ChangeStatus(AudioComponentStatus.NotConnected);
    }
}
