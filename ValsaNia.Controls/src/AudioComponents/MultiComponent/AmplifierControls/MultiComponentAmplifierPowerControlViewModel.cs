/*
 * Shows and drives the power state of several audio components as one panel. Attach keeps each
 * component that exposes a power-control capability, reads the state of those already connected,
 * and copies the list into the bound collection on the dispatcher. Power and status notifications
 * then update single items, found by component Id. The three commands act on every item whose
 * component reports Connected at the moment of the call. Detach unregisters the listener and
 * empties the panel.
 */
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;
#nullable enable
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Utilities;

namespace ValsaNia.Controls.AudioComponents.MultiComponent.AmplifierControls;

public sealed class MultiComponentAmplifierPowerControlViewModel :
    BaseViewModel,
    IMultiComponentPanelControlViewModel,
    INotificationListner<PowerStateChangedNotification>,
    INotificationListner<AudioComponentStatusChangedNotification>
{
    private readonly INotificationService _notificationService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;

    private bool hasComponents;
    public bool HasComponents
    {
        get => hasComponents;
        private set => SetField(ref hasComponents, value);
    }
    private bool canControl;
    public bool CanControl
    {
        get => canControl;
        private set => SetField(ref canControl, value);
    }

    /// <summary>
    /// The working list used by handlers and commands; ComponentPowerItems is its UI-bound copy and
    /// is changed only through the dispatcher.
    /// </summary>
    private List<ComponentPowerItem> _componentItems = new();
    public ObservableCollection<ComponentPowerItem> ComponentPowerItems { get; } = new();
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

        // CanExecute of each command reads CanControl, so the buttons are enabled only while at
        // least one attached component is connected.
        PowerOnAllCommand = new RelayCommand(_ => PowerOnAll(), _ => CanControl);
        StandbyAllCommand = new RelayCommand(_ => StandbyAll(), _ => CanControl);
        TogglePowerAllCommand = new RelayCommand(_ => TogglePowerAll(), _ => CanControl);
    }

    public async Task Attach(IReadOnlyList<IAudioComponent> components)
    {
        // Registration comes first, but handlers look items up in _componentItems, which is
        // replaced only after the loop below finishes.
        _notificationService.RegisterListener(this);

        var newItems = new List<ComponentPowerItem>();
        foreach (var component in components)
        {
            var capability = _capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<IPowerControlCapability>();
            // Components without a power-control capability are left out entirely and never appear
            // in the panel.
            if (capability is null) continue;

            var item = new ComponentPowerItem(component, capability);

            // Only connected components are queried, one await after another, so Attach waits for
            // every query in turn; the others keep the item's initial values.
            if (component.Status == AudioComponentStatus.Connected)
            {
                var state = await capability.GetPowerState();
                UpdateItemPower(item, state);
            }

            newItems.Add(item);
        }

        _componentItems = newItems;

        // The bound collection is rebuilt on the dispatcher because its change events reach the
        // UI.
        _dispatcherService.Invoke(() =>
        {
            ComponentPowerItems.Clear();
            foreach (var item in _componentItems) ComponentPowerItems.Add(item);
        });

        UpdateCanControl();
        HasComponents = _componentItems.Count > 0;
    }

    public Task Detach()
    {
        // Unregistering first keeps handlers from reaching a list that is being cleared.
        _notificationService.UnregisterListener(this);
        _componentItems.Clear();
        _dispatcherService.Invoke(() => ComponentPowerItems.Clear());
        HasComponents = false;
        CanControl = false;
        return Task.CompletedTask;
    }

    public Task HandleNotification(PowerStateChangedNotification notification)
    {
        // Notifications for components not attached to this panel find no item and are ignored.
        var item = _componentItems.FirstOrDefault(i => i.Component.Id == notification.AudioComponent.Id);
        if (item is not null)
        {
            _dispatcherService.Invoke(() => UpdateItemPower(item, notification.PowerState));
        }
        return Task.CompletedTask;
    }

    public async Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        var item = _componentItems.FirstOrDefault(i => i.Component.Id == notification.AudioComponent.Id);
        if (item is null) return;

        bool isNowConnected = notification.NewStatus == AudioComponentStatus.Connected;

        _dispatcherService.Invoke(() =>
        {
            // IsConnected feeds the item display, while UpdateCanControl reads the component's
            // live Status through IsLiveConnected.
            item.IsConnected = isNowConnected;
            UpdateCanControl();
        });

        // A newly connected component is asked for its current state; a disconnected one shows
        // "--" through PowerState.Unknown.
        if (isNowConnected)
        {
            var state = await item.Capability.GetPowerState();
            _dispatcherService.Invoke(() => UpdateItemPower(item, state));
        }
        else
        {
            _dispatcherService.Invoke(() => UpdateItemPower(item, PowerState.Unknown));
        }
    }

    /// <summary>
    /// Maps a power state to the item's text and IsOn flag; any value other than On or Standby
    /// falls to the "--" branch with IsOn false.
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
            case PowerState.Unknown:
            default:
                item.PowerText = "--";
                item.IsOn = false;
                break;
        }
    }

    private void UpdateCanControl()
    {
        // True if any item's component reports Connected; an empty list gives false.
        CanControl = _componentItems.Any(IsLiveConnected);
        // Forces WPF to requery CanExecute so the buttons follow CanControl without waiting for
        // user input.
        CommandManager.InvalidateRequerySuggested();
    }

    private void PowerOnAll()
    {
        // Disconnected components are skipped, so with two of three connected only those two
        // receive PowerOn.
        foreach (var item in _componentItems.Where(IsLiveConnected)) item.Capability.PowerOn();
    }

    private void StandbyAll()
    {
        foreach (var item in _componentItems.Where(IsLiveConnected)) item.Capability.Standby();
    }

    private void TogglePowerAll()
    {
        foreach (var item in _componentItems.Where(IsLiveConnected)) item.Capability.TogglePower();
    }

    /// <summary>
    /// Uses the component's current Status, not the item's IsConnected flag.
    /// </summary>
    private static bool IsLiveConnected(ComponentPowerItem item) =>
        item.Component.Status == AudioComponentStatus.Connected;
}
