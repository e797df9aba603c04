/*
 * Names the audio control commands: volume, mute, input selection, playback and like.
 */
namespace ValsaNia.Features.AudioComponents.Commands;
internal enum AudioControlAction
{
    VolumeDown,
    VolumeUp,
    Mute,
    SelectInput,
    PlayPause,
    Previous,
    Next,
    Play,
    Stop,
    Like
}
