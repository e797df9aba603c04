/*
 * Init-only snapshot of a queue and its tracks, filled through object initializers. String and
 * array members default to empty values rather than null.
 */
using System;
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;

public class QueueState
{
    public QueueTrackInfo[] Tracks { get; init; } = Array.Empty<QueueTrackInfo>();
    /// <summary>
    /// Stored separately from Tracks, so it can differ from the array length; nothing here ties the
    /// two together.
    /// </summary>
    public int TotalCount { get; init; }
    public bool IsShuffleEnabled { get; init; }
    public QueueRepeatMode RepeatMode { get; init; }
    public int CurrentTrackIndex { get; init; }
    public bool IsReadOnly { get; init; }
}

public class QueueTrackInfo
{
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public int Position { get; init; }
    public TimeSpan? Duration { get; init; }
    public string? AlbumArtUrl { get; init; }
    public string? Source { get; init; }
    public string? SourceName { get; init; }
    public bool IsUserQueued { get; init; }
    public string? QueueId { get; init; }
}
