/*
 * Maps each control action to the component role it addresses, then carries it out through the
 * capabilities a resolver reports for one component. Mute, Like and SelectInput each look up only
 * their own capability and return before the playback lookup, so a component without playback
 * control can still handle them. The remaining transport actions need playback control and
 * otherwise do nothing. Only SelectInput can yield a non-null result; every other path returns
 * null once its call finishes.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;

namespace ValsaNia.Features.AudioComponents.Commands;

internal static class AudioControlActions
{
    /// <summary>
    /// Volume, mute and input actions go to the amplifier, and transport and like actions go to the
    /// music player. The hotkey handlers use this mapping to ask the resolver which component to
    /// act on. Any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public static AudioComponentType TargetRole(this AudioControlAction action)
        => action switch
        {
            AudioControlAction.VolumeDown or
            AudioControlAction.VolumeUp or
            AudioControlAction.Mute or
            AudioControlAction.SelectInput => AudioComponentType.Amplifier,

            AudioControlAction.PlayPause or
            AudioControlAction.Play or
            AudioControlAction.Stop or
            AudioControlAction.Previous or
            AudioControlAction.Next or
            AudioControlAction.Like => AudioComponentType.MusicPlayer,

            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };

    public static async Task<IOperationResult?> ExecuteAsync(
        AudioControlAction action,
        IAudioComponent? component,
        IAudioComponentCapabilitiesResolver resolver,
        string? inputId = null,
        bool? isPlaying = null)
    {
        // A missing component is not treated as an error: the action is skipped and null is
        // returned.
        if (component is null) return null;
        var capabilities = resolver.GetCapabilitiesFor(component);

        if (action is AudioControlAction.Mute)
        {
            var mutable = capabilities.FindCapability<IVolumeControlCapability>();
            // Mute toggles rather than setting a fixed state. A component with no volume control
            // ignores it and the method still returns null.
            if (mutable is not null) await mutable.ToggleMute();
            return null;
        }

        // Like is handled before the playback lookup as well, so a music service without playback
        // control can still like the current song.
        if (action is AudioControlAction.Like)
        {
            var like = capabilities.FindCapability<IToggleLikeSongCapability>();
            if (like is not null) await like.ToggleLikeCurrentSong();
            return null;
        }

        if (action is AudioControlAction.SelectInput)
        {
            var inputSelection = capabilities.FindCapability<IInputSelectionCapability>();
            // inputId is forwarded as given, with no check here. Without the capability the
            // request is dropped and null is returned; otherwise the capability's own result goes
            // back to the caller.
            return inputSelection switch
            {
                null => null,
                _ => await inputSelection.SetActiveInputSourceById(inputId!)
            };
        }

        var player = capabilities.FindCapability<IPlaybackControlCapability>();
        if (player is null) return null;

        switch (action)
        {
            case AudioControlAction.PlayPause:
                // Check for position capability first — if available, always act on real transport state.
                if (isPlaying is null)
                {
                    var posControl = capabilities.FindCapability<IPlaybackPositionControlCapability>();
                    if (posControl is not null)
                        isPlaying = await posControl.IsPlaying();
                }
                if (isPlaying == true) await player.Pause();
                else await player.Play();
                break;
            // Play always sends play unconditionally — keyboard play/pause and UI play buttons expect explicit play, not toggle.
            case AudioControlAction.Play:
                await player.Play();
                break;
            case AudioControlAction.Stop:
                await player.Stop();
                break;
            case AudioControlAction.Previous:
                await player.PreviousTrack();
                break;
            case AudioControlAction.Next:
                await player.NextTrack();
                break;
            default: throw new ArgumentOutOfRangeException(nameof(action));
        }

        return null;
    }
}
