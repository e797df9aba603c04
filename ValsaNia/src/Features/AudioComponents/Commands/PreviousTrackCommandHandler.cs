/*
 * Handles the previous-track command by finding the music player currently under control, getting
 * its playback-control capability and asking it to step back one track. A missing player or a
 * missing capability ends the handler with a null result. A completed call also returns null, so
 * callers never get an operation result from this handler.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands
{
    class PreviousTrackCommandHandler : ICommandHandler<PreviousTrackCommand>
    {
        private readonly ControlledAudioComponentResolver _componentResolver;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

        public PreviousTrackCommandHandler(ControlledAudioComponentResolver componentResolver, IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            _componentResolver = componentResolver;
            _capabilitiesProvider = capabilitiesProvider;
        }

        public async Task<IOperationResult?> Handle(PreviousTrackCommand command)
        {
            IAudioComponent? musicPlayer = _componentResolver.FindControlledAudioComponent(AudioComponentType.MusicPlayer);
            // The conditional avoids querying capabilities when no music player is under control.
            IPlaybackControlCapability? cap = musicPlayer != null ? _capabilitiesProvider.GetCapabilitiesFor(musicPlayer).FindCapability<IPlaybackControlCapability>() : null;
            if (cap == null)
            {
                return null;
            }

            await cap.PreviousTrack();
            return null;
        }
    }
}
