/*
 * Shows and controls an amplifier's volume on a control card. Attach must run first: it resolves
 * the component's volume control capability, takes its decibel range, loads the device's
 * max-volume limit from favorites, and reads the current volume if the component is connected.
 * Volume changes, status changes and user-setting changes arrive as notifications, and each one
 * ends in UpdateVolumeDisplay. That method runs ApplyVolume through the dispatcher, which rebuilds
 * the card state with VolumeCardState.Create and copies its fields into the bindable properties.
 * The last volume is kept so that a changed limit can recompute the state without querying the
 * device.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Settings.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
#pragma warning disable CS0618
using ValsaNia.Mac.Controls.Commands;
#pragma warning restore CS0618
using ValsaNia.Presentation.ControlCards;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AmplifierControls;

/// <summary>
///     ViewModel for amplifier volume control that displays and manages volume controls.
/// </summary>
public class AmplifierVolumeControlViewModel
    : ControlCardControlViewModelBase,
        IControlCardControlViewModel,
        INotificationListner<VolumeChangedNotification>,
        INotificationListner<UserSettingChangedNotification>
{
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    /// <summary>
    /// Set only in Attach and null before it; while it is null, status-change handling clears the
    /// display instead of reading the volume.
    /// </summary>
    private IVolumeControlCapability? _volumeControlCapability;
    private readonly IDispatcherService _dispatcherService;
    /// <summary>
    /// Last volume passed to ApplyVolume, and null after Detach or a disconnect;
    /// LoadMaxVolumeSettings reapplies it when the limit changes.
    /// </summary>
    private Volume? _currentVolume;

    public VolumeCardViewModel Card { get; }

    private string _volumeDecibelText = "--";
    public string VolumeDecibelText
    {
        get => _volumeDecibelText;
        set => SetField(ref _volumeDecibelText, value);
    }

    private double _volumeDb;
    public double VolumeDb
    {
        get => _volumeDb;
        set => SetField(ref _volumeDb, value);
    }

    /// <summary>
    /// Default floor until Attach replaces it with the capability's MinDecibel. It is also the
    /// slider value used when the state holds no volume.
    /// </summary>
    private double _minDb = -80.0;
    public double MinDb
    {
        get => _minDb;
        set => SetField(ref _minDb, value);
    }

    private double _maxDb;
    public double MaxDb
    {
        get => _maxDb;
        set => SetField(ref _maxDb, value);
    }

    private bool _isMuted;
    public bool IsMuted
    {
        get => _isMuted;
        set => SetField(ref _isMuted, value);
    }

    /// <summary>
    /// Per-device limit taken from favorites, where null means no limit is configured.
    /// </summary>
    private double? _maxVolumeDb;
    public double? MaxVolumeDb
    {
        get => _maxVolumeDb;
        set => SetField(ref _maxVolumeDb, value);
    }

    private string? _maxVolumeLimitText;
    public string? MaxVolumeLimitText
    {
        get => _maxVolumeLimitText;
        set => SetField(ref _maxVolumeLimitText, value);
    }

    private bool _isAtMaxVolume;
    public bool IsAtMaxVolume
    {
        get => _isAtMaxVolume;
        set => SetField(ref _isAtMaxVolume, value);
    }

    private bool _canAdjustVolume;
    public bool CanAdjustVolume
    {
        get => _canAdjustVolume;
        set => SetField(ref _canAdjustVolume, value);
    }

    private string _nativeVolumeText = "";
    public string NativeVolumeText
    {
        get => _nativeVolumeText;
        set => SetField(ref _nativeVolumeText, value);
    }

    public ICommand VolumeUpCommand { get; }
    public ICommand VolumeDownCommand { get; }
    public ICommand ToggleMuteCommand { get; }

    public AmplifierVolumeControlViewModel(ICommandService commandService,
        IGlobalExceptionHandler globalExceptionHandler,
        INotificationService notificationService,
        IFavoriteDevicesService favoriteDevicesService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
        : base(notificationService, dispatcherService, AudioComponentStatus.Connected)
    {
        _favoriteDevicesService = favoriteDevicesService;
        _dispatcherService = dispatcherService;
        _capabilitiesProvider = capabilitiesProvider;

        // Initialize commands with CanExecute checks
        VolumeUpCommand = new ServiceCommand(commandService, globalExceptionHandler, "EFBEB741-46C5-4164-AE6C-CDE244BA9B72", () => CanInteract);
        VolumeDownCommand = new ServiceCommand(commandService, globalExceptionHandler, "9D612C1E-A033-4CFB-BB75-95F32BE8C28B", () => CanInteract);
        ToggleMuteCommand = new ServiceCommand(commandService, globalExceptionHandler, "65A2EBED-82FC-4E0B-AB0A-254A0A7364F7", () => CanInteract);

        // The card receives these same command instances, so the card and this view model execute
        // identical commands.
        Card = new VolumeCardViewModel(VolumeDownCommand, VolumeUpCommand, ToggleMuteCommand);
    }

    public override async Task Attach(IAudioComponent audioComponent)
    {
        // Throws before base.Attach when the component has no volume capability, so a failed
        // Attach attaches nothing.
        _volumeControlCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IVolumeControlCapability>();
        if (_volumeControlCapability == null)
        {
            throw new InvalidOperationException("No IVolumeControlCapability found");
        }
        // The range must be set before the settings and the volume are loaded, because ApplyVolume
        // passes MinDb and MaxDb into VolumeCardState.Create.
        MinDb = _volumeControlCapability.MinDecibel;
        MaxDb = _volumeControlCapability.MaxDecibel;

        await base.Attach(audioComponent);
        // LoadMaxVolumeSettings already applies the stored volume once, and the lines below then
        // apply the fresh reading or null.
        LoadMaxVolumeSettings(audioComponent.Id);
        if (audioComponent.Status == AudioComponentStatus.Connected)
        {
            UpdateVolumeDisplay(await _volumeControlCapability.GetVolume());
        }
        else
        {
            UpdateVolumeDisplay(null);
        }
        UpdateVisibility();
    }

    public override async Task Detach()
    {
        await base.Detach();
        UpdateVolumeDisplay(null);
    }

    public Task HandleNotification(VolumeChangedNotification notification)
    {
        // Notifications for other components are ignored by comparing the component Id with the
        // attached one.
        if (notification.AudioComponent.Id == AttachedAudioComponentId)
        {
            UpdateVolumeDisplay(notification.Volume);
        }

        return Task.CompletedTask;
    }

    protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
    {
        await base.OnAudioComponentStatusChangedNotification(notification);

        // When audio component is turned on, refresh volume
        if (notification.NewStatus == AudioComponentStatus.Connected && _volumeControlCapability != null)
        {
            UpdateVolumeDisplay(await _volumeControlCapability.GetVolume());
        }
        else
        {
            UpdateVolumeDisplay(null);
        }
    }

    private void UpdateVolumeDisplay(Volume? volume)
    {
        _dispatcherService.Invoke(() => ApplyVolume(volume));
    }

    private void ApplyVolume(Volume? volume)
    {
        _currentVolume = volume;
        // The connected flag is read from the attached component, so when no component is attached
        // it is false.
        Card.Update(VolumeCardState.Create(volume, MinDb, MaxDb, MaxVolumeDb, AttachedAudioComponent?.Status == AudioComponentStatus.Connected));
        var state = Card.State;
        VolumeDecibelText = state.VolumeDecibelText;
        // When the state has no decibel value, as with a null volume, the slider falls back to
        // MinDb. With the default floor, a disconnected amplifier shows -80.
        VolumeDb = state.VolumeDb ?? state.MinDb;
        IsMuted = state.IsMuted;
        CanAdjustVolume = state.CanAdjustVolume;
        NativeVolumeText = state.NativeVolumeText;
        MaxVolumeLimitText = state.MaxVolumeLimitText;
        IsAtMaxVolume = state.IsAtMaxVolume;
    }

    private void LoadMaxVolumeSettings(string audioComponentId)
    {
        try
        {
            // The favorite is looked up only after HasFavoriteDeviceWithId confirms it exists. An
            // InvalidOperationException from either call is treated as no limit.
            var device = _favoriteDevicesService.HasFavoriteDeviceWithId(audioComponentId)
                ? _favoriteDevicesService.GetFavoriteDeviceById(audioComponentId)
                : null;
            if (device?.MaxVolume != null)
            {
                MaxVolumeDb = device.MaxVolume;
                // Formats to one decimal place, so a limit of -12.34 becomes "Max: -12.3 dB".
                MaxVolumeLimitText = $"Max: {device.MaxVolume.Value:F1} dB";
            }
            else
            {
                MaxVolumeDb = null;
                MaxVolumeLimitText = null;
            }
        }
        catch (InvalidOperationException)
        {
            MaxVolumeDb = null;
            MaxVolumeLimitText = null;
        }

        // Recompute states with current volume
        UpdateVolumeDisplay(_currentVolume);
    }

    public Task HandleNotification(UserSettingChangedNotification notification)
    {
        // Setting changes are ignored while no component is attached.
        if (AttachedAudioComponent == null) return Task.CompletedTask;

        // Only a change to the MaxVolume setting reloads the limit. The reload runs on the
        // dispatcher and then queues ApplyVolume through it again via UpdateVolumeDisplay.
        if (notification.Name == nameof(FavoriteDevice.MaxVolume))
        {
            _dispatcherService.Invoke(() => LoadMaxVolumeSettings(AttachedAudioComponent.Id));
        }

        return Task.CompletedTask;
    }
}
