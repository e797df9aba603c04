/*
 * Immutable record of a component's playback state, input, track and artist.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public sealed record AudioComponentSnapshot(
    string PlaybackState,
    string Input,
    string Track,
    string Artist);
