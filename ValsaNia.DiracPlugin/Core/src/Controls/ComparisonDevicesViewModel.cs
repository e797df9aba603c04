/*
 * Tracks the controlled amplifier and music player and exposes them as device view models for the
 * comparison screens. The constructor resolves both components once. Initialize subscribes to
 * status and registry notifications and Cleanup unsubscribes, and a flag makes repeated calls to
 * either one do nothing. Status notifications update matching rows in place, while registry
 * updates rebuild the rows so registration names and images are refreshed. Refresh re-resolves the
 * components on demand.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

/// <summary>
/// Provides the audio components used by Dirac comparison and tuning.
/// </summary>
public sealed class ComparisonDevicesViewModel : DiracViewModel,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>
{
    private readonly IControlledAudioComponentResolver _components;
    private readonly IAudioComponentCapabilitiesResolver _capabilities;
    private readonly IAudioComponentRegistry _registry;
    private readonly INotificationService _notifications;
    private readonly IDispatcherService _dispatcher;
    /// <summary>
    /// Prevents registering the listener twice and unregistering when it was never registered.
    /// </summary>
    private bool _initialized;

    public ObservableCollection<ComparisonDeviceViewModel> Devices { get; } = new();

    public ComparisonDevicesViewModel(
        IControlledAudioComponentResolver components,
        IAudioComponentCapabilitiesResolver capabilities,
        IAudioComponentRegistry registry,
        INotificationService notifications,
        IDispatcherService dispatcher,
        ISecondaryModeActivationService navigation)
    {
        _components = components;
        _capabilities = capabilities;
        _registry = registry;
        _notifications = notifications;
        _dispatcher = dispatcher;

        // The command only switches to the "audio-control" mode. Nothing here re-resolves the
        // components afterwards, so Refresh has to be called to pick up a new selection.
        ChangeDevicesCommand = CreateCommand(_ => navigation.Activate("audio-control"));

        Refresh();
    }

    public IAudioComponent? Amplifier { get; private set; }

    public IAudioComponent? MusicPlayer { get; private set; }

    public ICommand ChangeDevicesCommand { get; }

    /// <summary>
    /// Builds a throwaway device view model on each read, so the name follows the same
    /// registration-first rules as the device rows.
    /// </summary>
    public string MusicPlayerName => MusicPlayer is null ? "No Music Player selected" : CreateDevice("Music Player", MusicPlayer).Name;

    public void Initialize()
    {
        if (_initialized)
            return;

        _initialized = true;
        _notifications.RegisterListener(this, true);
    }

    public void Cleanup()
    {
        if (!_initialized)
            return;

        _initialized = false;
        _notifications.UnregisterListener(this);
    }

    public bool Refresh()
    {
        IAudioComponent? amplifier = _components.FindControlledAudioComponent(AudioComponentType.Amplifier);
        IAudioComponent? musicPlayer = _components.FindControlledAudioComponent(AudioComponentType.MusicPlayer);
        // Change is judged by reference identity, so a new instance of the same device counts as
        // changed. The rows are rebuilt either way.
        bool changed = !ReferenceEquals(amplifier, Amplifier) || !ReferenceEquals(musicPlayer, MusicPlayer);
        Amplifier = amplifier;
        MusicPlayer = musicPlayer;
        RebuildDevices();
        return changed;
    }

    private void RebuildDevices()
    {
        // Only the amplifier gets a row. The music player surfaces solely through MusicPlayerName,
        // which is why its change is announced here.
        Devices.Clear();
        Devices.Add(CreateDevice("AMPLIFIER", Amplifier));
        OnPropertyChanged(nameof(MusicPlayerName));
    }

    public TCapability? FindCapability<TCapability>(AudioComponentType type)
        where TCapability : class, ICapability
    {
        // Any type other than Amplifier maps to MusicPlayer. The filter also requires the
        // capability's ComponentType to equal type, so a capability of the right class for another
        // type is skipped.
        IAudioComponent? component = type == AudioComponentType.Amplifier ? Amplifier : MusicPlayer;
        return component is null
            ? null
            : _capabilities.GetCapabilitiesFor(component).OfType<TCapability>().FirstOrDefault(capability => capability.ComponentType == type);
    }

    private ComparisonDeviceViewModel CreateDevice(string role, IAudioComponent? component)
    {
        AudioComponentRegistration? registration = component is null
            ? null
            : _registry.FindRegistrationById(component.Id);

        return new ComparisonDeviceViewModel(
            role,
            component,
            registration);
    }

    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        _dispatcher.Invoke(() =>
        {
            // Rows are matched by reference, so a notification carrying a different instance of
            // the same device updates nothing. Both handlers go through the dispatcher, keeping
            // row updates and collection rebuilds on one thread.
            foreach (ComparisonDeviceViewModel device in Devices.Where(device => ReferenceEquals(device.Component, notification.AudioComponent)))
                device.UpdateStatus(notification.NewStatus);
        });

        return Task.CompletedTask;
    }

    public Task HandleNotification(AudioComponentRegistryUpdateNotification notification)
    {
        // The rebuild reuses the current Amplifier and MusicPlayer and takes each row's status
        // fresh from its component.
        _dispatcher.Invoke(RebuildDevices);
        return Task.CompletedTask;
    }
}
