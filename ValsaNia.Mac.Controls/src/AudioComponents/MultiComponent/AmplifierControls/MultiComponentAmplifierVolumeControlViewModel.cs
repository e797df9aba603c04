/*
 * Drives a volume strip for several audio components. Attach keeps only the components that
 * resolve a volume capability and wraps each in a ComponentVolumeItem. It reads the current volume
 * of the connected ones, then publishes the rows to the bound collection through the dispatcher.
 * Volume, status and power notifications keep the rows and CanAdjust current afterwards, and
 * Detach unregisters and empties everything. The aggregate commands act only on items that pass
 * CanOperate, which combines the capability's enabled flag with the shared
 * MultiComponentPowerState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;

/// <summary>
/// One per-component volume row: the component name plus its volume readout and mute indicator.
/// </summary>
public sealed class ComponentVolumeItem : BaseViewModel
{
    internal ComponentVolumeItem(
        IAudioComponent component,
        IVolumeControlCapability capability)
    {
        // Brand and Model are joined with a space and trimmed, so Brand "" and Model "X" gives
        // "X". When both are empty the result is "" and the component Id is shown instead.
        var display = $"{component.Brand} {component.Model}".Trim();
        Name = string.IsNullOrEmpty(display) ? component.Id : display;
        Component = component;
        Capability = capability;
        // Captured once here; afterwards only the status-changed handler updates it.
        IsConnected = component.Status == AudioComponentStatus.Connected;
    }

    public string Name { get; }

    /// <summary>
    /// "--" is the placeholder for an unknown volume, and UpdateItemVolume writes it back when
    /// given null.
    /// </summary>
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
}

/// <summary>
/// Multi-component volume strip body: aggregate volume up / down / mute buttons plus a list of
/// per-component volume displays.
/// </summary>
public sealed class MultiComponentAmplifierVolumeControlViewModel
    : BaseViewModel, IMultiComponentPanelControlViewModel,
      INotificationListner<VolumeChangedNotification>,
      INotificationListner<AudioComponentStatusChangedNotification>,
      INotificationListner<PowerStateChangedNotification>
{
    private readonly INotificationService _notificationService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;
    private readonly ISafeVolumeAdjustmentService _safeVolumeAdjustmentService;
    private readonly MultiComponentPowerState _powerState;

    /// <summary>
    /// The working list that the handlers, commands and CanAdjust read. ComponentVolumeItems is the
    /// UI copy filled from it on the dispatcher. Attach replaces it and Detach clears it.
    /// </summary>
    private List<ComponentVolumeItem> _componentItems = [];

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
        // Built from the same resolver as the volume lookup. It is attached with the item
        // components in Attach and detached in Detach.
        _powerState = new MultiComponentPowerState(capabilitiesResolver);

        // Each press moves by one decibel. All three commands share CanAdjust as their can-execute
        // test, and UpdateCanAdjust refreshes it.
        VolumeUpAllCommand = new RelayCommand(_ => AdjustVolumeAll(+1.0), _ => CanAdjust);
        VolumeDownAllCommand = new RelayCommand(_ => AdjustVolumeAll(-1.0), _ => CanAdjust);
        MuteAllCommand = new RelayCommand(_ => ToggleMuteAll(), _ => CanAdjust);
    }

    public ObservableCollection<ComponentVolumeItem> ComponentVolumeItems { get; } = [];

    public bool HasComponents
    {
        get => field;
        private set => SetField(ref field, value);
    }

    public bool CanAdjust
    {
        get => field;
        private set => SetField(ref field, value);
    }

    public ICommand VolumeUpAllCommand { get; }

    public ICommand VolumeDownAllCommand { get; }

    public ICommand MuteAllCommand { get; }

    public async Task Attach(IReadOnlyList<IAudioComponent> components)
    {
        // Registered before the await calls so that changes made while attaching are not lost;
        // distpatchOnMainThread delivers the notifications on the UI thread.
        _notificationService.RegisterListener(this, distpatchOnMainThread: true);

        var items = new List<ComponentVolumeItem>();
        foreach (var component in components)
        {
            // A component without a volume capability gets no row, so the Id lookups in the
            // handlers ignore its notifications too.
            var volumeCapability = _capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<IVolumeControlCapability>();
            if (volumeCapability is null)
            {
                continue;
            }

            items.Add(new ComponentVolumeItem(component, volumeCapability));
        }

        _componentItems = items;

        // Attached before UpdateCanAdjust runs below, so the first CanOperate checks see the power
        // state of these components.
        await _powerState.AttachAsync(_componentItems.Select(item => item.Component));

        // Volumes are read one at a time. Items that are not connected keep the "--" placeholder.
        foreach (var item in _componentItems.Where(item => item.IsConnected).ToArray())
        {
            var volume = await item.Capability.GetVolume();
            UpdateItemVolume(item, volume);
        }

        // Rows reach the bound collection only after the initial volumes are read, so they appear
        // already filled in.
        _dispatcherService.Invoke(() =>
        {
            ComponentVolumeItems.Clear();
            foreach (var item in _componentItems)
            {
                ComponentVolumeItems.Add(item);
            }
        });

        UpdateCanAdjust();
        // Counts only components with a volume capability, so a list where none has one yields
        // false.
        HasComponents = _componentItems.Count > 0;
    }

    public Task Detach()
    {
        _notificationService.UnregisterListener(this);
        _powerState.Detach();
        // With the list empty, later notifications find no item and the commands have nothing to
        // act on.
        _componentItems.Clear();

        _dispatcherService.Invoke(() =>
        {
            ComponentVolumeItems.Clear();
        });

        HasComponents = false;
        CanAdjust = false;

        return Task.CompletedTask;
    }

    public Task HandleNotification(VolumeChangedNotification notification)
    {
        // Matched by component Id rather than by reference; the first match is used.
        var item = _componentItems.FirstOrDefault(i => i.Component.Id == notification.AudioComponent.Id);

        if (item is null)
        {
            return Task.CompletedTask;
        }

        _dispatcherService.Invoke(() => UpdateItemVolume(item, notification.Volume));

        return Task.CompletedTask;
    }

    public async Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        var item = _componentItems.FirstOrDefault(i => i.Component.Id == notification.AudioComponent.Id);

        if (item is null)
        {
            return;
        }

        var becameConnected = notification.NewStatus == AudioComponentStatus.Connected;

        // The refresh starts before the UI update and runs alongside it. CanAdjust is therefore
        // computed twice: once with the new connection flag but the old power state, and again
        // after the refresh finishes.
        var refreshTask = _powerState.RefreshAsync(item.Component);

        // Update connection flag on UI thread
        _dispatcherService.Invoke(() =>
        {
            item.IsConnected = becameConnected;
            UpdateCanAdjust();
        });

        // Wait for the power state refresh, then read the volume of a newly-connected component.
        await refreshTask;
        _dispatcherService.Invoke(UpdateCanAdjust);

        if (becameConnected)
        {
            var volume = await item.Capability.GetVolume();
            _dispatcherService.Invoke(() => UpdateItemVolume(item, volume));
        }
        else
        {
            // Any status other than Connected resets the readout to "--" and clears the mute
            // indicator.
            _dispatcherService.Invoke(() => UpdateItemVolume(item, null));
        }
    }

    public Task HandleNotification(PowerStateChangedNotification notification)
    {
        // Update's result gates the recompute, so CanAdjust and the requery only run when the
        // power state reports a change.
        if (_powerState.Update(notification))
        {
            _dispatcherService.Invoke(UpdateCanAdjust);
        }

        return Task.CompletedTask;
    }

    private static void UpdateItemVolume(ComponentVolumeItem item, Volume? volume)
    {
        if (volume is null)
        {
            item.VolumeText = "--";
            item.IsMuted = false;
            return;
        }

        // For example, a Decibel value of -12.34 is shown as "-12.3 dB" because F1 keeps one
        // decimal.
        item.VolumeText = $"{volume.Decibel:F1} dB";
        item.IsMuted = volume.IsMuted;
    }

    private void UpdateCanAdjust()
    {
        // True when at least one item can operate. The commands then act only on those items, not
        // on all rows. The requery call prompts bound controls to re-check the commands.
        CanAdjust = _componentItems.Any(CanOperate);
        CommandRequery.InvalidateRequerySuggested();
    }

    private void AdjustVolumeAll(double deltaDb)
    {
        foreach (var item in _componentItems.Where(CanOperate))
        {
            // The adjustment goes through the safe volume service with the component, not through
            // the item's capability.
            _safeVolumeAdjustmentService.AdjustVolumeDb(item.Component, deltaDb);
        }
    }

    private void ToggleMuteAll()
    {
        // ToggleMute is called on each operable item separately, with no shared target state, so
        // items that start in different mute states are each toggled on their own.
        foreach (var item in _componentItems.Where(CanOperate))
        {
            item.Capability.ToggleMute();
        }
    }

    private bool CanOperate(ComponentVolumeItem item)
    {
        // Both conditions must hold: the capability reports itself enabled, and the shared power
        // state allows operating the component.
        return item.Capability.CapabilityEnabled && _powerState.CanOperate(item.Component);
    }
}
