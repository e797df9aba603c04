/*
 * Shows per-component volume and drives volume up, down and mute across several audio components
 * as one panel. Attach keeps each component with a volume-control capability, hands them to a
 * MultiComponentPowerState tracker, reads the volume of connected ones and copies the list into
 * the bound collection on the dispatcher. Volume, status and power notifications update single
 * items and recompute CanAdjust. An item can be operated only when its capability is enabled and
 * the power tracker allows it, and every command skips the rest. Detach releases the listener and
 * the tracker.
 */
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent;
#nullable enable
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Utilities;

namespace ValsaNia.Controls.AudioComponents.MultiComponent.AmplifierControls;

/// <summary>
/// One bindable row per component; VolumeText reads "--" until a volume is applied, and IsConnected
/// is set from the component's status at construction and later by the view model.
/// </summary>
public sealed class ComponentVolumeItem : BaseViewModel
{
    public string Name { get; }

    public string VolumeText
    {
        get => field;
        set => SetField(ref field, value);
    } = "--";

    public bool IsMuted
    {
        get => field;
        set => SetField(ref field, value);
    }

    public bool IsConnected
    {
        get => field;
        set => SetField(ref field, value);
    }

    internal IAudioComponent Component { get; }
    internal IVolumeControlCapability Capability { get; }

    internal ComponentVolumeItem(IAudioComponent component, IVolumeControlCapability capability)
    {
        Name = CreateName(component);
        Component = component;
        Capability = capability;
        IsConnected = component.Status == AudioComponentStatus.Connected;
    }

    private static string CreateName(IAudioComponent component)
    {
        // Null or empty Brand and Model both interpolate as empty, so with Brand "" and Model "X1"
        // the name is "X1"; if both are empty the trimmed text is empty and the component Id is
        // used.
        var name = $"{component.Brand} {component.Model}".Trim();
        return string.IsNullOrEmpty(name) ? component.Id : name;
    }
}

public sealed class MultiComponentAmplifierVolumeControlViewModel :
    BaseViewModel,
    IMultiComponentPanelControlViewModel,
    INotificationListner<VolumeChangedNotification>,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<PowerStateChangedNotification>
{
    private readonly INotificationService _notificationService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;
    private readonly ISafeVolumeAdjustmentService _safeVolumeAdjustmentService;
    private readonly MultiComponentPowerState _powerState;

    private bool hasComponents;
    public bool HasComponents
    {
        get => hasComponents;
        private set => SetField(ref hasComponents, value);
    }
    private bool canAdjust;
    public bool CanAdjust
    {
        get => canAdjust;
        private set => SetField(ref canAdjust, value);
    }

    private List<ComponentVolumeItem> _componentItems = new();
    public ObservableCollection<ComponentVolumeItem> ComponentVolumeItems { get; } = new();
    public ICommand VolumeUpAllCommand { get; }
    public ICommand VolumeDownAllCommand { get; }
    public ICommand MuteAllCommand { get; }

    public MultiComponentAmplifierVolumeControlViewModel(
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesResolver,
        ISafeVolumeAdjustmentService safeVolumeAdjustmentService)
    {
        _notificationService = notificationService;
        _dispatcherService = dispatcherService;
        _capabilitiesResolver = capabilitiesResolver;
        _safeVolumeAdjustmentService = safeVolumeAdjustmentService;
        _powerState = new MultiComponentPowerState(capabilitiesResolver);

        // Up and down send fixed 1.0 dB steps through the safe volume adjustment service, not
        // through the capability itself.
        VolumeUpAllCommand = new RelayCommand(_ => AdjustVolumeAll(1.0), _ => CanAdjust);
        VolumeDownAllCommand = new RelayCommand(_ => AdjustVolumeAll(-1.0), _ => CanAdjust);
        MuteAllCommand = new RelayCommand(_ => ToggleMuteAll(), _ => CanAdjust);
    }

    public async Task Attach(IReadOnlyList<IAudioComponent> components)
    {
        // Unlike the power panel, this listener asks for its notifications to be dispatched on the
        // main thread.
        _notificationService.RegisterListener(this, distpatchOnMainThread: true);

        var newItems = new List<ComponentVolumeItem>();
        foreach (var component in components)
        {
            var capability = _capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<IVolumeControlCapability>();
            if (capability is null) continue;

            var item = new ComponentVolumeItem(component, capability);
            newItems.Add(item);
        }

        _componentItems = newItems;

        // The power tracker must be attached before UpdateCanAdjust runs, since CanOperate
        // consults it for every item.
        await _powerState.AttachAsync(_componentItems.Select(item => item.Component));

        // IsConnected here comes from each item's construction-time status; ToArray takes a
        // snapshot before the loop awaits.
        foreach (var item in _componentItems.Where(item => item.IsConnected).ToArray())
        {
            var volume = await item.Capability.GetVolume();
            UpdateItemVolume(item, volume);
        }

        _dispatcherService.Invoke(() =>
        {
            ComponentVolumeItems.Clear();
            foreach (var item in _componentItems) ComponentVolumeItems.Add(item);
        });

        UpdateCanAdjust();
        HasComponents = _componentItems.Count > 0;
    }

    public Task Detach()
    {
        _notificationService.UnregisterListener(this);
        // Detaching the tracker alongside the listener stops power tracking for components no
        // longer shown.
        _powerState.Detach();
        _componentItems.Clear();
        _dispatcherService.Invoke(() => ComponentVolumeItems.Clear());
        HasComponents = false;
        CanAdjust = false;
        return Task.CompletedTask;
    }

    public Task HandleNotification(VolumeChangedNotification notification)
    {
        var item = _componentItems.FirstOrDefault(i => i.Component.Id == notification.AudioComponent.Id);
        if (item is not null)
        {
            _dispatcherService.Invoke(() => UpdateItemVolume(item, notification.Volume));
        }
        return Task.CompletedTask;
    }

    public async Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        var item = _componentItems.FirstOrDefault(i => i.Component.Id == notification.AudioComponent.Id);
        if (item is null) return;

        bool isNowConnected = notification.NewStatus == AudioComponentStatus.Connected;

        // The refresh is started before the UI update, so CanAdjust is first recomputed with the
        // earlier power data and again after the refresh completes.
        var powerStateRefresh = _powerState.RefreshAsync(item.Component);

        _dispatcherService.Invoke(() =>
        {
            item.IsConnected = isNowConnected;
            UpdateCanAdjust();
        });

        await powerStateRefresh;
        _dispatcherService.Invoke(UpdateCanAdjust);

        // A connected component is asked for its volume; a disconnected one is reset to "--" and
        // not muted.
        if (isNowConnected)
        {
            var volume = await item.Capability.GetVolume();
            _dispatcherService.Invoke(() => UpdateItemVolume(item, volume));
        }
        else
        {
            _dispatcherService.Invoke(() => UpdateItemVolume(item, null));
        }
    }

    public Task HandleNotification(PowerStateChangedNotification notification)
    {
        // Update returns whether the notification changed tracked state; CanAdjust is recomputed
        // only in that case.
        if (_powerState.Update(notification))
            _dispatcherService.Invoke(UpdateCanAdjust);
        return Task.CompletedTask;
    }

    private static void UpdateItemVolume(ComponentVolumeItem item, global::ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl.Volume? volume)
    {
        if (volume is null)
        {
            item.VolumeText = "--";
            item.IsMuted = false;
            return;
        }
        // One decimal place, so a reading of -23.46 dB is shown as "-23.5 dB".
        item.VolumeText = $"{volume.Decibel:F1} dB";
        item.IsMuted = volume.IsMuted;
    }

    private void UpdateCanAdjust()
    {
        // True if any item can be operated; an empty list gives false, and the requery updates the
        // bound buttons.
        CanAdjust = _componentItems.Any(CanOperate);
        CommandManager.InvalidateRequerySuggested();
    }

    private void AdjustVolumeAll(double deltaDb)
    {
        // Items that fail CanOperate are skipped, so a powered-down or disabled component receives
        // no step.
        foreach (var item in _componentItems.Where(CanOperate))
        {
            _safeVolumeAdjustmentService.AdjustVolumeDb(item.Component, deltaDb);
        }
    }

    private void ToggleMuteAll()
    {
        foreach (var item in _componentItems.Where(CanOperate))
        {
            item.Capability.ToggleMute();
        }
    }

    /// <summary>
    /// Combines the capability's own enabled flag with the power tracker's decision for that
    /// component.
    /// </summary>
    private bool CanOperate(ComponentVolumeItem item)
        => item.Capability.CapabilityEnabled && _powerState.CanOperate(item.Component);
}
