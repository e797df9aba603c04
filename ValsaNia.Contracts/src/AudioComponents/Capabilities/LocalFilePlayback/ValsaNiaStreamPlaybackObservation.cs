/*
 * Snapshot of observed playback: resource identifiers, track title, play state, conclusiveness and
 * a URL-stream flag.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

public sealed record ValsaNiaStreamPlaybackObservation(
    IReadOnlyList<string> ResourceIdentifiers,
    string TrackTitle,
    bool IsPlaying,
    bool IsConclusive,
    bool IsUrlStream = false);
