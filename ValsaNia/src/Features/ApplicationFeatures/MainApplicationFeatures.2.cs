/*
 * Adds the application's general behaviour as a feature. Activation subscribes this instance to
 * selected-component-changed notifications and registers the General and About settings tabs, and
 * deactivation undoes both by listener and tab key. When a player-type sender reports a change
 * that has a previous component, two string user settings decide whether the previous component is
 * paused and the new one played. The previous component is looked up in the registry and acquired
 * from the manager for the pause, then released; failed pause or play calls are logged as warnings
 * and not rethrown.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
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
    private readonly IServiceProvider _services;
    private readonly ISettingsTabRegistry _settingsTabRegistry;
    private readonly IUserSettings _userSettings;
    private readonly INotificationService _notificationService;
    private readonly ILogger<MainApplicationFeatures> _logger;
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public MainApplicationFeatures(IServiceProvider services, ISettingsTabRegistry settingsTabRegistry, IUserSettings userSettings,
        INotificationService notificationService, ILogger<MainApplicationFeatures> logger, IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager, IAudioComponentCapabilitiesResolver capabilitiesProvider)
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
        _notificationService.RegisterListener(this);

        // Each activation builds new control instances: the General view model comes from the
        // container, while the About control gets its services passed in explicitly.
        var viewModel = _services.GetRequiredService<GeneralSettingsUserControlViewModel>();
        var generalSettingsControl = new Features.ApplicationFeatures.UI.GeneralSettingsUserControl() { DataContext = viewModel };
        // DeactivateAsync unregisters by the keys "general" and "about", so they must match here;
        // the fourth argument differs per tab (0 here, -1 for About, -2 for Updates in the version
        // feature).
        _settingsTabRegistry.RegisterTab(LoadIcon("settings.png"), "General", "general", 0, generalSettingsControl);
        _settingsTabRegistry.RegisterTab(LoadIcon("info.png"), "About", "about", -1,
            new AboutSettingsUserControl(_services.GetRequiredService<IVersionManagementService>(), _services.GetRequiredService<IServiceProvider>(),
                _services.GetRequiredService<IExternalUrlService>(), _services.GetRequiredService<IUserIdentityService>(), _userSettings));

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
        // Returns without acting when there was no previous component (a null, empty or whitespace
        // id, e.g. the first selection) or when the sender's component type is not Player.
        if (string.IsNullOrWhiteSpace(notification.PreviousAudioComponentId) || notification.Sender.ComponentType != AudioComponentType.Player)
            return;

        // The settings are strings compared ordinally with bool.TrueString, so only "True" turns
        // an option on; null or "true" leaves it off.
        var stopPrevious = _userSettings.GetValue("StopPlaybackOnPreviousPlayer") == bool.TrueString;
        var resumeNext = _userSettings.GetValue("ResumePlaybackOnNewPlayer") == bool.TrueString;

        if (stopPrevious)
        {
            var previousReg = _audioComponentRegistry.FindRegistrationById(notification.PreviousAudioComponentId);
            // An unknown previous id ends the handler here, which also skips the resume step
            // below.
            if (previousReg == null)
                return;

            // Acquire is paired with Release in the finally block, so the previous component is
            // released even if the capability lookup throws.
            var previous = await _audioComponentManager.AcquireAsync(previousReg);
            try
            {
                if (_capabilitiesProvider.GetCapabilitiesFor(previous).FindCapability<IPlaybackControlCapability>() is { } previousPc)
                {
                    // A failed pause is only logged, so the resume step still runs.
                    try { await previousPc.Pause(); } catch (Exception ex) { _logger.LogWarning(ex, "Failed to stop playback on previous player."); }
                }
            }
            finally
            {
                _audioComponentManager.Release(previous.Id);
            }
        }

        if (resumeNext && notification.CurrentAudioComponent is not null)
        {
            // The new component is used directly without acquire or release, and a component
            // without playback control is skipped.
            if (_capabilitiesProvider.GetCapabilitiesFor(notification.CurrentAudioComponent).FindCapability<IPlaybackControlCapability>() is { } currentPc)
            {
                try { await currentPc.Play(); } catch (Exception ex) { _logger.LogWarning(ex, "Failed to resume playback on new player."); }
            }
        }
    }

    private static System.Windows.Media.Imaging.BitmapImage LoadIcon(string iconName)
        => new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/Resources/Icons/{iconName}"));
}
