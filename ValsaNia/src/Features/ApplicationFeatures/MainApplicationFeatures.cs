/*
 * Registers this feature as a listener for changes to the selected audio component and adds the
 * General and About settings tabs when activated, then removes both again when deactivated. When a
 * music player's selection moves from one component to another, it reads two user settings.
 * Depending on them, it pauses the previous component and starts playback on the new one. The
 * previous component is held under this class's own holder id only for the pause, and failures in
 * pause or play are logged rather than thrown.
 */
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.ApplicationFeatures.Controls;
using ValsaNia.Features.ApplicationFeatures.UI;
using ValsaNia.Features.ApplicationUpdates.Services;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.Settings;
using ValsaNia.Features.Settings.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.ApplicationFeatures;

public class MainApplicationFeatures : IFeature, INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>
{
    /// <summary>
    /// Holder identity passed to both AcquireAsync and Release, so the two calls must keep using
    /// the same value for the hold to be released.
    /// </summary>
    private const string HolderId = "MainApplicationFeatures";

    private readonly IServiceProvider _services;
    private readonly ISettingsTabRegistry _settingsTabRegistry;
    private readonly IUserSettings _userSettings;
    private readonly INotificationService _notificationService;
    private readonly ILogger<MainApplicationFeatures> _logger;
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public MainApplicationFeatures(
        IServiceProvider services,
        ISettingsTabRegistry settingsTabRegistry,
        IUserSettings userSettings,
        INotificationService notificationService,
        ILogger<MainApplicationFeatures> logger,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _services = services;
        _settingsTabRegistry = settingsTabRegistry;
        _userSettings = userSettings;
        _notificationService = notificationService;
        _logger = logger;
        _audioComponentRegistry = audioComponentRegistry;
        _audioComponentManager = audioComponentManager;
        _capabilitiesProvider = capabilitiesProvider;
    }

    public string DisplayName => "Main application features";

    public Task ActivateAsync()
    {
        // Until this runs, selection-change notifications do not reach HandleNotification;
        // DeactivateAsync undoes it.
        _notificationService.RegisterListener(this);

        var generalSettingsUserControlViewModel = _services.GetRequiredService<GeneralSettingsUserControlViewModel>();
        var generalSettingsUserControl = new GeneralSettingsUserControl { DataContext = generalSettingsUserControlViewModel };
        // The "general" and "about" keys registered here are the ones DeactivateAsync unregisters,
        // so a change to a key must be made in both places.
        _settingsTabRegistry.RegisterTab(LoadIcon("settings.png"), "General", "general", 0, generalSettingsUserControl);

        _settingsTabRegistry.RegisterTab(
            LoadIcon("info.png"),
            "About",
            "about",
            -1,
            new AboutSettingsUserControl(
                _services.GetRequiredService<VersionManagement.IVersionManagementService>(),
                _services.GetRequiredService<IServiceProvider>(),
                _services.GetRequiredService<IExternalUrlService>(),
                _services.GetRequiredService<IUserIdentityService>(),
                _userSettings)
            );

        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        _notificationService.UnregisterListener(this);
        _settingsTabRegistry.UnregisterTab("general");
        _settingsTabRegistry.UnregisterTab("about");
        return Task.CompletedTask;
    }

    public async Task HandleNotification(AudioComponentControllerSelectedComponentChangedNotification notification)
    {
        // A blank previous id means nothing was selected before this change, so there is nothing
        // to pause or switch from.
        if (string.IsNullOrWhiteSpace(notification.PreviousAudioComponentId))
            return;

        // Only music player senders trigger the stop and resume behaviour.
        if (notification.Sender.ComponentType != AudioComponentType.MusicPlayer)
            return;

        // The comparison is exact and case-sensitive, so a stored value of "true", an empty value
        // or a missing value all count as off.
        var stopPlaybackOnPreviousPlayer = _userSettings.GetValue("StopPlaybackOnPreviousPlayer") == "True";
        var resumePlaybackOnNewPlayer = _userSettings.GetValue("ResumePlaybackOnNewPlayer") == "True";
        if (stopPlaybackOnPreviousPlayer)
        {
            var previousRegistration = _audioComponentRegistry.FindRegistrationById(notification.PreviousAudioComponentId);
            // An unknown previous id returns here, which also skips the resume step below even
            // when resuming is enabled.
            if (previousRegistration == null) return;

            // Acquire previous component with a holder different from the sender so new player cannot release it from underneath us
            var previousComponent = await _audioComponentManager.AcquireAsync(previousRegistration, HolderId);
            try
            {
                var prevCaps = _capabilitiesProvider.GetCapabilitiesFor(previousComponent);
                var previousPlaybackControl = prevCaps.FindCapability<IPlaybackControlCapability>();
                // A component without a playback control capability is simply not paused.
                if (previousPlaybackControl != null)
                {
                    // Swallowing the pause failure lets the release and the resume step still run.
                    try { await previousPlaybackControl.Pause(); } catch (Exception ex) { _logger.LogWarning(ex, "Failed to stop playback on previous player."); }
                }
            }
            finally
            {
                // Running in finally releases this holder's acquisition even when capability
                // lookup throws.
                _audioComponentManager.Release(previousComponent.Id, HolderId);
            }
        }

        // The new component is used straight from the notification and is not acquired under this
        // class's holder id.
        if (resumePlaybackOnNewPlayer && notification.CurrentAudioComponent != null)
        {
            // Resuming does not depend on the stop setting, so it can run even when the previous
            // player was left playing.
            var currentCaps = _capabilitiesProvider.GetCapabilitiesFor(notification.CurrentAudioComponent);
            var newPlaybackControl = currentCaps.FindCapability<IPlaybackControlCapability>();
            if (newPlaybackControl != null)
            {
                try { await newPlaybackControl.Play(); } catch (Exception ex) { _logger.LogWarning(ex, "Failed to resume playback on new player."); }
            }
        }
    }


    private static BitmapImage LoadIcon(String iconName)
    {
        return new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/" + iconName));
    }
}
