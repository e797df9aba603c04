/*
 * Mutable snapshot of the current track. Name, artists, liked state and playing state come through
 * the constructor. Album art, origin, source and audio-format details are assigned afterwards
 * through property setters.
 */
using System;
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;

public class CurrentTrackInfo(
    string? trackName,
    string? artists,
    bool isLiked,
    bool isPlaying)
{
    public string? TrackName { get; set; } = trackName;
    public string? Artists { get; set; } = artists;
    public string? AlbumArtUrl { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<string> AlbumArtFallbackUrls { get; set; } = Array.Empty<string>();
    public byte[]? AlbumArtData { get; set; }
    public bool IsLiked { get; set; } = isLiked;
    public bool IsPlaying { get; set; } = isPlaying;
    public PlaybackOrigin PlaybackOrigin { get; set; }
    public string? Source { get; set; }
    public AudioSourceTransport SourceTransport { get; set; }
    /// <summary>
    /// The format details are nullable, so an unknown value stays distinct from zero or false.
    /// </summary>
    public int? SampleRateHz { get; set; }
    public int? BitDepth { get; set; }
    public bool? IsLossless { get; set; }
    public string? Codec { get; set; }
    public int? BitrateKbps { get; set; }
}
