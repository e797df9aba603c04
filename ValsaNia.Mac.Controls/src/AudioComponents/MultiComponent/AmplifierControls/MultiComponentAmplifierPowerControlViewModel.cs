/*
 * Builds a power panel for several amplifiers at once. Attach keeps only the components that have
 * a power-control capability, reads the power state of the connected ones, and copies the
 * resulting items into the bound collection on the dispatcher. While attached, power-state and
 * status notifications are matched to items by component Id and update them. The three commands
 * act on every item whose component is currently connected, and CanControl gates them. Detach
 * unregisters the listener and empties both the private list and the bound collection.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;

public sealed class MultiComponentAmplifierPowerControlViewModel
    : BaseViewModel,
      IMultiComponentPanelControlViewModel,
      INotificationListner<PowerStateChangedNotification>,
      INotificationListner<AudioComponentStatusChangedNotification>
{
    private readonly INotificationService _notificationService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;
    /// <summary>
    /// This is the working list used by notification lookups and commands. ComponentPowerItems is a
    /// copy of it for the view, and that copy is only changed through the dispatcher.
    /// </summary>
    private List<ComponentPowerItem> _componentItems = [];
    private bool _hasComponents;
    private bool _canControl;

    public ObservableCollection<ComponentPowerItem> ComponentPowerItems { get; } = [];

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

    public ICommand PowerOnAllCommand { get; }
    public ICommand StandbyAllCommand { get; }
    public ICommand TogglePowerAllCommand { get; }

    public MultiComponentAmplifierPowerControlViewModel(
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesResolver)
    {
        _notificationService = notificationService;
        _dispatcherService = dispatcherService;
        _capabilitiesResolver = capabilitiesResolver;

        PowerOnAllCommand = new RelayCommand(_ => PowerOnAll(), _ => CanControl);
        StandbyAllCommand = new RelayCommand(_ => StandbyAll(), _ => CanControl);
        TogglePowerAllCommand = new RelayCommand(_ => TogglePowerAll(), _ => CanControl);
    }

    public async Task Attach(IReadOnlyList<IAudioComponent> components)
    {
        _notificationService.RegisterListener(this);

        // Components without the capability are skipped. Power state is awaited one component at a
        // time and only for connected ones, so disconnected items keep the "--" default.
        var newItems = new List<ComponentPowerItem>();
        foreach (var component in components)
        {
            var capability = _capabilitiesResolver.GetCapabilitiesFor(component)
                .FindCapability<IPowerControlCapability>();
            if (capability == null)
            {
                continue;
            }

            var item = new ComponentPowerItem(component, capability);
            if (component.Status == AudioComponentStatus.Connected)
            {
                var powerState = await capability.GetPowerState();
                UpdateItemPower(item, powerState);
            }

            newItems.Add(item);
        }

        // The whole list is replaced rather than changed in place, and then mirrored into the
        // observable collection inside the dispatcher call.
        _componentItems = newItems;

        _dispatcherService.Invoke(() =>
        {
            ComponentPowerItems.Clear();
            foreach (var item in _componentItems)
            {
                ComponentPowerItems.Add(item);
            }
        });

        UpdateCanControl();
        // HasComponents is false when no component had the power-control capability.
        HasComponents = _componentItems.Count > 0;
    }

    public Task Detach()
    {
        _notificationService.UnregisterListener(this);
        // After this, later notifications find no matching item and return early.
        _componentItems.Clear();

        _dispatcherService.Invoke(() =>
        {
            ComponentPowerItems.Clear();
        });

        HasComponents = false;
        CanControl = false;
        return Task.CompletedTask;
    }

    public Task HandleNotification(PowerStateChangedNotification notification)
    {
        // Notifications for components that are not in the attached list are ignored.
        var item = _componentItems.FirstOrDefault(i => i.Component.Id == notification.AudioComponent.Id);
        if (item == null)
        {
            return Task.CompletedTask;
        }

        _dispatcherService.Invoke(() => UpdateItemPower(item, notification.PowerState));
        return Task.CompletedTask;
    }

    public async Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        var item = _componentItems.FirstOrDefault(i => i.Component.Id == notification.AudioComponent.Id);
        if (item == null)
        {
            return;
        }

        // item.IsConnected drives the display. UpdateCanControl instead reads the component's live
        // Status, not this flag.
        var isNowConnected = notification.NewStatus == AudioComponentStatus.Connected;

        _dispatcherService.Invoke(() =>
        {
            item.IsConnected = isNowConnected;
            UpdateCanControl();
        });

        // On reconnect the real state is queried again. On disconnect the item falls back to "--"
        // through PowerState.Unknown.
        if (isNowConnected)
        {
            var powerState = await item.Capability.GetPowerState();
            _dispatcherService.Invoke(() => UpdateItemPower(item, powerState));
        }
        else
        {
            _dispatcherService.Invoke(() => UpdateItemPower(item, PowerState.Unknown));
        }
    }

    /// <summary>
    /// On shows "On" and sets IsOn true. Standby shows "Standby" and sets IsOn false. Any other
    /// value, including Unknown, shows "--" and sets IsOn false.
    /// </summary>
    private static void UpdateItemPower(ComponentPowerItem item, PowerState state)
    {
        switch (state)
        {
            case PowerState.On:
                item.PowerText = "On";
                item.IsOn = true;
                break;
            case PowerState.Standby:
                item.PowerText = "Standby";
                item.IsOn = false;
                break;
            default:
                item.PowerText = "--";
                item.IsOn = false;
                break;
        }
    }

    private void UpdateCanControl()
    {
        // True if at least one item's component reports Connected right now. An empty list gives
        // false.
        CanControl = _componentItems.Any(IsLiveConnected);
    }

    private void PowerOnAll()
    {
        foreach (var item in _componentItems.Where(IsLiveConnected))
        {
            // The returned task is discarded, so this loop does not wait for any component. The
            // item's display is not changed here; it changes when a PowerStateChangedNotification
            // for that component is handled.
            _ = item.Capability.PowerOn();
        }
    }

    private void StandbyAll()
    {
        foreach (var item in _componentItems.Where(IsLiveConnected))
        {
            _ = item.Capability.Standby();
        }
    }

    private void TogglePowerAll()
    {
        foreach (var item in _componentItems.Where(IsLiveConnected))
        {
            _ = item.Capability.TogglePower();
        }
    }

    /// <summary>
    /// This reads the component's current Status rather than the cached IsConnected. A component
    /// that has dropped before its status notification is handled is therefore already excluded.
    /// </summary>
    private static bool IsLiveConnected(ComponentPowerItem item)
    {
        return item.Component.Status == AudioComponentStatus.Connected;
    }
}
