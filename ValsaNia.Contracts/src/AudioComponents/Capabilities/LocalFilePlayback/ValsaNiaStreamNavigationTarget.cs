/*
 * Immutable pair of a playback URI and the name to show for it.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

public sealed record ValsaNiaStreamNavigationTarget(
    Uri PlaybackUri,
    string DisplayName);
