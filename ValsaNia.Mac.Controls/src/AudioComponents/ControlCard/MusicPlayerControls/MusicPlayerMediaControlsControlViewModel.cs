/*
 * View model for a music player's media-control card. Attach resolves the component's
 * playback-control capability first, then runs the base attach, then sets visibility, then
 * refreshes the play state. Later status-change and now-playing notifications run the base
 * handling first, then refresh the card state. The refresh writes the state into the shared Card
 * and copies its playing flag into IsPlaying. The control stays hidden whenever the playback
 * capability is missing.
 */
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Presentation.ControlCards;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.MusicPlayerControls;

public class MusicPlayerMediaControlsControlViewModel 
    : ControlCardControlViewModelBase, IControlCardControlViewModel
{
    /// <summary>
    /// Set in Attach; while null, UpdateControlStates does nothing and UpdateVisibility hides the
    /// control.
    /// </summary>
    private IPlaybackControlCapability? _playbackControlCapability;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private bool _isPlaying;
    public bool IsPlaying
    {
        get => _isPlaying;
        set => SetField(ref _isPlaying, value);
    }
    
    public PlaybackCardViewModel Card { get; }
    
    public ICommand PlayPauseCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand NextTrackCommand { get; }
    public ICommand PreviousTrackCommand { get; }

    public MusicPlayerMediaControlsControlViewModel(
        ICommandService commandService,
        IGlobalExceptionHandler globalExceptionHandler,
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
        : base(notificationService, dispatcherService, AudioComponentStatus.Connected)
    {
        _capabilitiesProvider = capabilitiesProvider;
        // Each command goes through the command service under its own identifier string, and is
        // enabled only while the base class's CanInteract is true.
        PlayPauseCommand = new ServiceCommand(commandService, globalExceptionHandler, "A1B2C3D4-E5F6-47A8-B9C0-D1E2F3A4B5C6", () => CanInteract);
        StopCommand = new ServiceCommand(commandService, globalExceptionHandler, "B2C3D4E5-F6A7-48B9-C0D1-E2F3A4B5C6D7", () => CanInteract);
        NextTrackCommand = new ServiceCommand(commandService, globalExceptionHandler, "C3D4E5F6-A7B8-49C0-D1E2-F3A4B5C6D7E8", () => CanInteract);
        PreviousTrackCommand = new ServiceCommand(commandService, globalExceptionHandler, "D4E5F6A7-B8C9-40D1-E2F3-A4B5C6D7E8F9", () => CanInteract);
        Card = new PlaybackCardViewModel(PreviousTrackCommand, PlayPauseCommand, NextTrackCommand);
    }

    public override async Task Attach(IAudioComponent audioComponent)
    {
        // The capability is stored before the base attach and before UpdateVisibility, because
        // both the visibility and the state refresh read it.
        _playbackControlCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IPlaybackControlCapability>();
        await base.Attach(audioComponent);
        UpdateVisibility();

        await UpdateControlStates();
    }

    protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
    {
        await base.OnAudioComponentStatusChangedNotification(notification);
        // The state is refreshed only when the component becomes connected, but visibility is
        // recomputed on every status change.
        if (notification.NewStatus == AudioComponentStatus.Connected)
        {
            await UpdateControlStates();
        }
        
        UpdateVisibility();
    }

    protected override async Task OnNowPlayingChangedNotification(NowPlayingChangedNotification notification)
    {
        await base.OnNowPlayingChangedNotification(notification);
        await UpdateControlStates();
    }

    private async Task UpdateControlStates()
    {
        // When the component is not connected or has no playback control, the card keeps whatever
        // state it last held.
        if (AttachedAudioComponent?.Status == AudioComponentStatus.Connected && _playbackControlCapability is not null)
        {
            // The playing flag comes from the position-control capability when the component has
            // one; for example, IsPlaying() returning false yields the card state (false, true,
            // true) and sets IsPlaying to false.
            if (_capabilitiesProvider.GetCapabilitiesFor(AttachedAudioComponent).FindCapability<IPlaybackPositionControlCapability>() is { } capability)
            {
                Card.Update(PlaybackCardState.Create(await capability.IsPlaying(), true, true));
                // Card.State.IsPlaying is nullable, so a null value is mapped to false.
                IsPlaying = Card.State.IsPlaying ?? false;   
            }
            else
            {
                // Without position control, the card is marked as playing.
                Card.Update(PlaybackCardState.Create(true, true, true));

                IsPlaying = Card.State.IsPlaying ?? false;
            }
        }
    }

    protected override void UpdateVisibility()
    {
        // Without playback control the control is hidden, whatever the base visibility rules would
        // decide; the base rules apply only when the capability exists.
        if (_playbackControlCapability == null)
        {
            Visibility = false;
            return;
        }
        
        base.UpdateVisibility();
    }
}
