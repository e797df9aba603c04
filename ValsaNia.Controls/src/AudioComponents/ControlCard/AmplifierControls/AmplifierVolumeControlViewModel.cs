using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.Commands;
using ValsaNia.Presentation.ControlCards;
using ICommand = System.Windows.Input.ICommand;

namespace ValsaNia.Controls.AudioComponents.ControlCard.AmplifierControls;

/// <summary>
/// The card's volume section (AmplifierVolumeControl): the amplifier's volume in dB and mute state, read on attach and on
/// power-up and followed through VolumeChangedNotification; the buttons run the volume up/down and mute commands, which act
/// on the controlled amplifier. Shown while the amplifier is connected.
/// </summary>
public class AmplifierVolumeControlViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel,
    INotificationListner<VolumeChangedNotification>
{
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly IDispatcherService _dispatcherService;
    private IVolumeControlCapability? _volumeControlCapability;

    private string _volumeDecibelText = "--";
    public string VolumeDecibelText
    {
        get => _volumeDecibelText;
        set => SetField(ref _volumeDecibelText, value);
    }

    private bool _isMuted;
    public bool IsMuted
    {
        get => _isMuted;
        set => SetField(ref _isMuted, value);
    }

    public ICommand VolumeUpCommand { get; }
    public ICommand VolumeDownCommand { get; }
    public ICommand ToggleMuteCommand { get; }

    public AmplifierVolumeControlViewModel(ICommandService commandService, IGlobalExceptionHandler globalExceptionHandler,
        INotificationService notificationService, IDispatcherService dispatcherService, IAudioComponentCapabilitiesResolver capabilitiesProvider)
        : base(notificationService, dispatcherService, AudioComponentStatus.Connected)
    {
        _capabilitiesProvider = capabilitiesProvider;
        _dispatcherService = dispatcherService;
        // The same command ids as the desktop's card and the volume hotkeys (ValsaNia.Features TurnAmpVolumeUp/Down, MuteAmp).
        VolumeUpCommand = new ServiceCommand(commandService, globalExceptionHandler, "EFBEB741-46C5-4164-AE6C-CDE244BA9B72", IsConnected);
        VolumeDownCommand = new ServiceCommand(commandService, globalExceptionHandler, "9D612C1E-A033-4CFB-BB75-95F32BE8C28B", IsConnected);
        ToggleMuteCommand = new ServiceCommand(commandService, globalExceptionHandler, "65A2EBED-82FC-4E0B-AB0A-254A0A7364F7", IsConnected);
    }

    public override async Task Attach(IAudioComponent audioComponent)
    {
        _volumeControlCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IVolumeControlCapability>()
            ?? throw new InvalidOperationException("No IVolumeControlCapability found");
        await base.Attach(audioComponent);
        ShowVolume(audioComponent.Status == AudioComponentStatus.Connected ? await _volumeControlCapability.GetVolume() : null);
    }

    public override async Task Detach()
    {
        await base.Detach();
        ShowVolume(null);
    }

    public Task HandleNotification(VolumeChangedNotification notification)
    {
        if (notification.AudioComponent.Id == AttachedAudioComponentId)
            ShowVolume(notification.Volume);
        return Task.CompletedTask;
    }

    protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
    {
        await base.OnAudioComponentStatusChangedNotification(notification);
        ShowVolume(notification.NewStatus == AudioComponentStatus.Connected && _volumeControlCapability != null
            ? await _volumeControlCapability.GetVolume()
            : null);
    }

    private bool IsConnected() => AttachedAudioComponent?.Status == AudioComponentStatus.Connected;

    /// <summary>The text and mute state follow the shared card rule (ValsaNia.Presentation VolumeCardState): no or a non-finite volume shows "--".</summary>
    private void ShowVolume(Volume? volume)
    {
        var capability = _volumeControlCapability;
        var state = VolumeCardState.Create(volume, capability?.MinDecibel ?? 0, capability?.MaxDecibel ?? 0, null, IsConnected());
        _dispatcherService.Invoke(() =>
        {
            VolumeDecibelText = state.VolumeDecibelText;
            IsMuted = state.IsMuted;
        });
    }
}
