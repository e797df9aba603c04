/*
 * Links a file path to its stream URI and an optional separate playback URI.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

public sealed record ValsaNiaStreamTrackRegistration(
    string FilePath,
    Uri StreamUri,
    Uri? PlaybackUri = null);
