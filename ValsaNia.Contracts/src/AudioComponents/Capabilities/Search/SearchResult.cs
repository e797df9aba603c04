/*
 * Search results grouped into tracks, albums, artists and playlists. Each item is tagged with the
 * component, device name and platform it came from.
 */
using System;
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

public class SearchResultItem
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Artist { get; init; }
    public string? Album { get; init; }
    public string? ImageUrl { get; init; }
    public SearchResultType Type { get; init; }
    public string SourceDeviceName { get; init; } = string.Empty;
    public string SourcePlatform { get; init; } = string.Empty;
    public string AudioComponentId { get; init; } = string.Empty;
    /// <summary>
    /// Payload with no fixed type, so readers must cast it to whatever the producing platform
    /// stored.
    /// </summary>
    public object? PlatformData { get; init; }
}

public class SearchResults
{
    public IReadOnlyList<SearchResultItem> Tracks { get; init; } = Array.Empty<SearchResultItem>();
    public IReadOnlyList<SearchResultItem> Albums { get; init; } = Array.Empty<SearchResultItem>();
    public IReadOnlyList<SearchResultItem> Artists { get; init; } = Array.Empty<SearchResultItem>();
    public IReadOnlyList<SearchResultItem> Playlists { get; init; } = Array.Empty<SearchResultItem>();
    /// <summary>
    /// Recomputed on each read; for example, 5 tracks, 2 albums, 0 artists and 1 playlist give 8.
    /// </summary>
    public int TotalCount => Tracks.Count + Albums.Count + Artists.Count + Playlists.Count;
}
