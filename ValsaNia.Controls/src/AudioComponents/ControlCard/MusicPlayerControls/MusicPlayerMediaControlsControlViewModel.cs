/*
 * A view model that exposes play/pause, stop, next and previous commands for an attached audio
 * component and tracks whether it is playing. Attach resolves the playback control capability, and
 * the view stays collapsed when that capability is missing. The playing state is refreshed on
 * attach, whenever the component reports Connected, and on every now-playing change. It reads the
 * state from the playback position capability when one exists.
 */
using System.Windows;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Controls.Commands;
using ValsaNia.Utilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;

namespace ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls
{
    public class MusicPlayerMediaControlsControlViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel
    {
        /// <summary>
        /// Resolved once per Attach and never cleared here; UpdateVisibility and
        /// UpdateControlStates both depend on it being set first.
        /// </summary>
        private IPlaybackControlCapability? _playbackControlCapability;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

        private bool _isPlaying;
        /// <summary>
        /// Set only by UpdateControlStates; SetField raises the change notification only when the
        /// value actually differs.
        /// </summary>
        public bool IsPlaying
        {
            get => _isPlaying;
            set => SetField(ref _isPlaying, value);
        }

        public ICommand PlayPauseCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand NextTrackCommand { get; }
        public ICommand PreviousTrackCommand { get; }

        public MusicPlayerMediaControlsControlViewModel(ICommandService commandService, IGlobalExceptionHandler globalExceptionHandler, INotificationService notificationService, IDispatcherService dispatcherService, IAudioComponentCapabilitiesResolver capabilitiesProvider)
            : base(notificationService, dispatcherService, AudioComponentStatus.Connected)
        {
            _capabilitiesProvider = capabilitiesProvider;


            // Each command pairs the command service and exception handler with its own fixed
            // identifier string; the command logic itself lives in ServiceCommand, not in this
            // class.
            PlayPauseCommand = new ServiceCommand(commandService, globalExceptionHandler, "A1B2C3D4-E5F6-47A8-B9C0-D1E2F3A4B5C6");
            StopCommand = new ServiceCommand(commandService, globalExceptionHandler, "B2C3D4E5-F6A7-48B9-C0D1-E2F3A4B5C6D7");
            NextTrackCommand = new ServiceCommand(commandService, globalExceptionHandler, "C3D4E5F6-A7B8-49C0-D1E2-F3A4B5C6D7E8");
            PreviousTrackCommand = new ServiceCommand(commandService, globalExceptionHandler, "D4E5F6A7-B8C9-40D1-E2F3-A4B5C6D7E8F9");
        }

        public override async Task Attach(IAudioComponent? audioComponent)
        {
            // Resolved before base.Attach and before UpdateVisibility, because the visibility
            // override reads this field to decide whether to collapse.
            _playbackControlCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IPlaybackControlCapability>();

            await base.Attach(audioComponent);

            UpdateVisibility();
            await UpdateControlStates();
        }

        protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
        {
            await base.OnAudioComponentStatusChangedNotification(notification);

            // The state is re-read only on the Connected transition, but visibility is recomputed
            // for every status change.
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

        /// <summary>
        /// Does nothing unless the attached component is Connected and supports playback control,
        /// so IsPlaying keeps its last value otherwise. With a position capability, a null answer
        /// from IsPlaying counts as not playing; without one, the state is set to true.
        /// </summary>
        private async Task UpdateControlStates()
        {
            if (AttachedAudioComponent?.Status == AudioComponentStatus.Connected && _playbackControlCapability != null)
            {
                var positionCapability = _capabilitiesProvider.GetCapabilitiesFor(AttachedAudioComponent).FindCapability<IPlaybackPositionControlCapability>();
                if (positionCapability != null)
                {
                    var isPlaying = await positionCapability.IsPlaying();
                    IsPlaying = isPlaying ?? false;
                }
                else
                {
                    IsPlaying = true;
                }
            }
        }

        protected override void UpdateVisibility()
        {
            // Without playback control there is nothing to show, so the base visibility rules are
            // skipped.
            if (_playbackControlCapability == null)
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            base.UpdateVisibility();
        }
    }
}
