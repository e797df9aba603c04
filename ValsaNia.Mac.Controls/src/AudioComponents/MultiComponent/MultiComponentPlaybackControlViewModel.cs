/*
 * Runs a single set of transport buttons (previous, play, pause, stop, next) that act together on
 * every attached audio component that offers a playback control capability. Attach keeps only the
 * components with that capability, passes them to a shared power-state tracker, fills the bound
 * collection on the dispatcher, and computes state; Detach undoes each of these steps. Status and
 * power notifications both lead into UpdateState, which recomputes the panel flags and each item's
 * connection and status text, then asks the commands to requery. A command sends its action only
 * to items that pass CanOperate, and does not wait for any of them.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent
    .MusicPlayerControls;

public sealed class MultiComponentPlaybackControlViewModel
    : BaseViewModel,
        IMultiComponentPanelControlViewModel,
        INotificationListner<PowerStateChangedNotification>,
        INotificationListner<AudioComponentStatusChangedNotification>
{
    private readonly INotificationService _notificationService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;
    /// <summary>
    /// Power tracker shared by CanOperate and GetStatusText; it is attached to the same filtered
    /// components in Attach and released in Detach.
    /// </summary>
    private readonly MultiComponentPowerState _powerState;
    /// <summary>
    /// Working list read from notification handlers; ComponentPlaybackItems is the bound copy and
    /// is only changed through the dispatcher.
    /// </summary>
    private List<ComponentPlaybackItem> _componentItems = [];
    private bool _hasComponents;
    private bool _canControl;

    public MultiComponentPlaybackControlViewModel(
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesResolver)
    {
        _notificationService = notificationService;
        _dispatcherService = dispatcherService;
        _capabilitiesResolver = capabilitiesResolver;
        _powerState = new MultiComponentPowerState(capabilitiesResolver);
        // Every command's CanExecute reads CanControl, so the buttons are enabled only while at
        // least one item is operable; UpdateState forces the requery when this changes.
        PreviousTrackAllCommand = new RelayCommand(
            _ => PreviousTrackAll(),
            _ => CanControl);
        PlayAllCommand = new RelayCommand(
            _ => PlayAll(),
            _ => CanControl);
        PauseAllCommand = new RelayCommand(
            _ => PauseAll(),
            _ => CanControl);
        StopAllCommand = new RelayCommand(
            _ => StopAll(),
            _ => CanControl);
        NextTrackAllCommand = new RelayCommand(
            _ => NextTrackAll(),
            _ => CanControl);
    }

    public ObservableCollection<ComponentPlaybackItem> ComponentPlaybackItems { get; } = [];

    public bool HasComponents
    {
        get => _hasComponents;
        private set => SetField(ref _hasComponents, value);
    }

    public bool CanControl
    {
        get => _canControl;
        private set => SetField(ref _canControl, value);
    }

    public ICommand PreviousTrackAllCommand { get; }
    public ICommand PlayAllCommand { get; }
    public ICommand PauseAllCommand { get; }
    public ICommand StopAllCommand { get; }
    public ICommand NextTrackAllCommand { get; }

    public async Task Attach(IReadOnlyList<IAudioComponent> components)
    {
        // The listener is registered before the list is rebuilt, so a notification can arrive
        // while the list is empty or stale; HandleNotification ignores components it cannot find.
        _notificationService.RegisterListener(this, true);
        _componentItems = components
            .Select(component =>
            {
                var capability = _capabilitiesResolver
                    .GetCapabilitiesFor(component)
                    .FindCapability<IPlaybackControlCapability>();
                // A component without the capability yields null and is removed by the Where; the
                // Cast only narrows the type. For example, three components where one lacks
                // playback give two items.
                return capability is null
                    ? null
                    : new ComponentPlaybackItem(
                        component,
                        capability);
            })
            .Where(item => item is not null)
            .Cast<ComponentPlaybackItem>()
            .ToList();
        // Awaited before the collection is filled, so the first UpdateState already has power
        // state for each item.
        await _powerState.AttachAsync(
            _componentItems.Select(item => item.Component));
        _dispatcherService.Invoke(() =>
        {
            ComponentPlaybackItems.Clear();
            foreach (var item in _componentItems)
            {
                ComponentPlaybackItems.Add(item);
            }
        });
        UpdateState();
    }

    public Task Detach()
    {
        _notificationService.UnregisterListener(this);
        _powerState.Detach();
        _componentItems.Clear();
        _dispatcherService.Invoke(() => ComponentPlaybackItems.Clear());
        HasComponents = false;
        CanControl = false;
        return Task.CompletedTask;
    }

    public async Task HandleNotification(
        AudioComponentStatusChangedNotification notification)
    {
        var item = _componentItems.FirstOrDefault(candidate =>
            candidate.Component.Id == notification.AudioComponent.Id);
        if (item is null)
        {
            return;
        }
        // The refresh starts first, and the UI is updated at once from the new connection status,
        // then again once the refreshed power state is known.
        var refreshTask = _powerState.RefreshAsync(item.Component);
        _dispatcherService.Invoke(UpdateState);
        await refreshTask;
        _dispatcherService.Invoke(UpdateState);
    }

    public Task HandleNotification(PowerStateChangedNotification notification)
    {
        // Update reports whether anything changed, so the UI is recomputed only when needed.
        if (_powerState.Update(notification))
        {
            _dispatcherService.Invoke(UpdateState);
        }
        return Task.CompletedTask;
    }

    private void UpdateState()
    {
        HasComponents = _componentItems.Count > 0;
        // One operable item is enough to enable all commands; the others are skipped by
        // ExecuteForAvailable.
        CanControl = _componentItems.Any(CanOperate);
        foreach (var item in _componentItems)
        {
            item.IsConnected = item.Component.Status
                == AudioComponentStatus.Connected;
            item.StatusText = GetStatusText(item);
        }
        // Needed because the commands' CanExecute depends on CanControl, which has just been
        // recomputed.
        CommandRequery.InvalidateRequerySuggested();
    }

    private void PreviousTrackAll()
    {
        ExecuteForAvailable(capability => capability.PreviousTrack());
    }

    private void PlayAll()
    {
        ExecuteForAvailable(capability => capability.Play());
    }

    private void PauseAll()
    {
        ExecuteForAvailable(capability => capability.Pause());
    }

    private void StopAll()
    {
        ExecuteForAvailable(capability => capability.Stop());
    }

    private void NextTrackAll()
    {
        ExecuteForAvailable(capability => capability.NextTrack());
    }

    private void ExecuteForAvailable(
        Func<IPlaybackControlCapability, Task> action)
    {
        foreach (var item in _componentItems.Where(CanOperate))
        {
            // The returned task is discarded, so the action starts on every operable item without
            // waiting for any of them, and its outcome is not observed.
            _ = action(item.Capability);
        }
    }

    private bool CanOperate(ComponentPlaybackItem item)
    {
        // Both the capability's own flag and the power tracker must allow operation.
        return item.Capability.CapabilityEnabled
            && _powerState.CanOperate(item.Component);
    }

    /// <summary>
    /// Checks run in order: disconnected wins over standby, which wins over readiness. The method
    /// reads IsConnected, so UpdateState sets that flag first.
    /// </summary>
    private string GetStatusText(ComponentPlaybackItem item)
    {
        if (!item.IsConnected)
        {
            return "Disconnected";
        }
        if (_powerState.GetState(item.Component)
            == PowerState.Standby)
        {
            return "Standby";
        }
        return CanOperate(item) ? "Ready" : "Unavailable";
    }
}
