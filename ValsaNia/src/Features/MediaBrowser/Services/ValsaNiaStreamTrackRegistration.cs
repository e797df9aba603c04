namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// Identifies a local file and the stream URL that renderers may report back.
/// </summary>
internal sealed record ValsaNiaStreamTrackRegistration(
    string FilePath,
    Uri StreamUri,
    Uri? PlaybackUri = null);
