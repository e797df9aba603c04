/*
 * Tracks the controlled amplifier and music source, showing the amplifier as a one-item Devices
 * list and the player only by name. Refresh runs on construction, re-resolves both components and
 * rebuilds the list. Status notifications update matching entries in place, while registry updates
 * rebuild the list, both through the dispatcher. Initialize must be called to start receiving
 * notifications and Cleanup to stop, and both are guarded so that repeated calls do nothing.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls;
using ValsaNia.Controls.Commands;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public sealed class ComparisonDevicesViewModel : BaseViewModel,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>
{
    private readonly IControlledAudioComponentResolver _components;
    private readonly IAudioComponentCapabilitiesResolver _capabilities;
    private readonly IAudioComponentRegistry _registry;
    private readonly INotificationService _notifications;
    private readonly IDispatcherService _dispatcher;
    /// <summary>
    /// Guards registration so the listener is added or removed at most once per Initialize and
    /// Cleanup pair.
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
        // Switches to the secondary mode keyed "audio-control"; the command parameter is ignored.
        ChangeDevicesCommand = new RelayCommand(_ => navigation.Activate("audio-control"));
        Refresh();
    }

    public IAudioComponent? Amplifier { get; private set; }
    public IAudioComponent? MusicPlayer { get; private set; }
    public ICommand ChangeDevicesCommand { get; }
    /// <summary>
    /// Builds a throwaway device view model on each read, so the player name follows the same
    /// registration-first naming as the amplifier entry.
    /// </summary>
    public string MusicPlayerName => MusicPlayer is null ? "No Music Player selected" : CreateDevice("Music Player", MusicPlayer).Name;

    public void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        _notifications.RegisterListener(this, true);
    }

    public void Cleanup()
    {
        if (!_initialized) return;
        _initialized = false;
        _notifications.UnregisterListener(this);
    }

    public bool Refresh()
    {
        var amplifier = _components.FindControlledAudioComponent(AudioComponentType.Amplifier);
        var player = _components.FindControlledAudioComponent(AudioComponentType.MusicSource);
        // Compares by reference, so the result is true only when a different instance or a null
        // change was resolved; the list is rebuilt either way.
        var changed = amplifier != Amplifier || player != MusicPlayer;
        Amplifier = amplifier;
        MusicPlayer = player;
        RebuildDevices();
        return changed;
    }

    private void RebuildDevices()
    {
        // Only the amplifier goes into Devices. MusicPlayerName is raised here so that it also
        // follows registry updates.
        Devices.Clear();
        Devices.Add(CreateDevice("AMPLIFIER", Amplifier));
        OnPropertyChanged(nameof(MusicPlayerName));
    }

    public TCapability? FindCapability<TCapability>(AudioComponentType type) where TCapability : class, ICapability
    {
        // Any type other than Amplifier is looked up on the music player.
        var component = type == AudioComponentType.Amplifier ? Amplifier : MusicPlayer;
        // Returns the first capability of the requested type whose ComponentType matches, or null
        // when there is no component or no match.
        return component is null ? null : _capabilities.GetCapabilitiesFor(component).OfType<TCapability>().FirstOrDefault(capability => capability.ComponentType == type);
    }

    private ComparisonDeviceViewModel CreateDevice(string role, IAudioComponent? component) =>
        new(role, component, component is null ? null : _registry.FindRegistrationById(component.Id));

    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        _dispatcher.Invoke(() =>
        {
            // Matches by reference, so a notification for a different instance with the same id
            // leaves the entry unchanged.
            foreach (var device in Devices.Where(device => ReferenceEquals(device.Component, notification.AudioComponent)))
            {
                device.UpdateStatus(notification.NewStatus);
            }
        });
        return Task.CompletedTask;
    }

    public Task HandleNotification(AudioComponentRegistryUpdateNotification notification)
    {
        // Rebuilding creates fresh entries, which read their status again from the components.
        _dispatcher.Invoke(RebuildDevices);
        return Task.CompletedTask;
    }
}
