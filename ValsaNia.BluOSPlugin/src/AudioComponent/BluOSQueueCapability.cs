/*
 * Exposes a BluOS player's play queue to the rest of the application. It can read a short preview
 * or the whole queue, edit the queue, and switch shuffle and repeat. Reads first ask the optional
 * stream playback registry for an override, and otherwise go through the player that the audio
 * component hands out. Every edit, and each of the three change streams that Connect subscribes
 * to, ends in NotifyQueueChanged, which rebuilds the preview and publishes it. Disconnect releases
 * what Connect subscribed.
 */
using System.Reactive.Linq;
using Blu4Net;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

/// <summary>
/// Queue capability for BluOS players.
/// </summary>
internal class BluOSQueueCapability : IQueueCapability, IBluOSAudioComponentCapability
{
    private BluOSAudioComponent _audioComponent;
    /// <summary>
    /// Resolved on first use rather than in the constructor; GetRequiredService throws at that
    /// point if no notification service is registered.
    /// </summary>
    private readonly Lazy<INotificationService> _notificationService;
    /// <summary>
    /// GetService yields null when no registry is registered, so the null-conditional checks below
    /// fall through to the player.
    /// </summary>
    private readonly Lazy<IValsaNiaStreamPlaybackRegistry?> _streamPlaybackRegistry;

    private IDisposable? _queueChangesSubscription;
    private IDisposable? _shuffleChangesSubscription;
    private IDisposable? _repeatChangesSubscription;

    public BluOSQueueCapability(BluOSAudioComponent bluOSAudioComponent, IServiceProvider serviceProvider)
    {
        _audioComponent = bluOSAudioComponent;
        _notificationService = new Lazy<INotificationService>(() =>
            serviceProvider.GetRequiredService<INotificationService>());
        _streamPlaybackRegistry = new Lazy<IValsaNiaStreamPlaybackRegistry?>(() =>
            serviceProvider.GetService<IValsaNiaStreamPlaybackRegistry>());
    }

    public string AudioComponentId => _audioComponent.Id;
    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;
    public bool SupportsQueueEditing => true; // BluOS supports queue editing

    public async Task<QueueState?> GetQueueStateAsync()
    {
        // A registry override takes precedence and the player is not queried at all in that case.
        if (_streamPlaybackRegistry.Value?.GetQueueStateOverride(AudioComponentId) is { } streamQueueState)
        {
            return streamQueueState;
        }

        // Without a player there is no state, and callers such as NotifyQueueChanged then send
        // nothing.
        if (!_audioComponent.TryGetBluPlayer(out var player))
            return null;

        // Populate player cache properties
        await player.GetMedia().WithErrorHandlingSafe(_audioComponent);
        // Off and All are the values handed to WithErrorHandlingSafe for these two reads.
        var shuffleMode = await player.GetShuffleMode().WithErrorHandlingSafe(_audioComponent, ShuffleMode.Off);
        var repeatMode = await player.GetRepeatMode().WithErrorHandlingSafe(_audioComponent, Blu4Net.RepeatMode.All);

        // Get play queue info to know total length
        var queueInfo = await player.PlayQueue.GetInfo().WithErrorHandlingSafe(_audioComponent, null);
        // A missing queue info counts as an empty queue.
        var totalCount = queueInfo?.Length ?? 0;

        var tracks = new List<QueueTrackInfo>();
        // Stays 0 if the position read fails. TotalCount below counts the tracks after the current
        // one: a length of 20 with the current index 4 gives 20 - 4 - 1 = 15, and an empty queue
        // with index 0 gives -1, clamped to 0.
        var currentSongIndex = 0;

        try
        {
            // Failures here are swallowed so that reading the position never prevents the queue
            // state from being returned; the preview then starts after the first entry.
            var position = await player.GetPosition().WithErrorHandlingSafe(_audioComponent);
            // Song is treated as a zero-based queue index, since the preview skips
            // currentSongIndex + 1 entries.
            currentSongIndex = position?.Song ?? 0;
        }
        catch
        {
            // Ignore
        }

        // Pages are read until they reach the three tracks after the current one
        await foreach (var songPage in player.PlayQueue.GetSongs(50))
        {
            foreach (var song in songPage)
            {
                // Position numbers run on from 1 across pages, so the second page of 50 starts at
                // 51.
                tracks.Add(new QueueTrackInfo
                {
                    Position = tracks.Count + 1,
                    Title = song.Title ?? string.Empty,
                    Artist = song.Artist ?? string.Empty,
                    Album = song.Album ?? string.Empty,
                    Duration = null, // Blu4Net PlayQueueSong doesn't have this info
                    Source = !string.IsNullOrEmpty(song.Service) ? song.Service : "BluOS",
                    SourceName = song.Album,
                    QueueId = song.ID.ToString()
                });
            }

            // With pages of 50 and the current index 60, the first page (50 tracks) is not more
            // than 63, so a second page is read; 100 > 63 then stops the loop.
            if (tracks.Count > currentSongIndex + 3)
                break;
        }

        // The preview is the three tracks after the one playing, renumbered from 1. SourceName is
        // not copied here, so preview tracks leave it unset.
        return new QueueState
        {
            // Next three tracks after the current one
            Tracks = tracks
                .Skip(currentSongIndex + 1)
                .Take(3)
                .Select((t, i) => new QueueTrackInfo
                {
                    Position = i + 1,
                    Title = t.Title,
                    Artist = t.Artist,
                    Album = t.Album,
                    Duration = t.Duration,
                    Source = t.Source,
                    QueueId = t.QueueId
                })
                .ToArray(),
            TotalCount = (totalCount - currentSongIndex - 1) < 0 ? 0 : (totalCount - currentSongIndex - 1),
            IsShuffleEnabled = shuffleMode == ShuffleMode.On,
            RepeatMode = ConvertRepeatMode(repeatMode),
            CurrentTrackIndex = currentSongIndex
        };
    }

    /// <summary>
    /// Unlike the preview, every page is read, TotalCount is the raw queue length and
    /// CurrentTrackIndex is reported as 0 whatever is playing.
    /// </summary>
    public async Task<QueueState?> GetFullQueueStateAsync()
    {
        // fullQueue asks the override for the whole queue rather than the short preview.
        if (_streamPlaybackRegistry.Value?.GetQueueStateOverride(AudioComponentId, fullQueue: true) is { } streamQueueState)
        {
            return streamQueueState;
        }

        if (!_audioComponent.TryGetBluPlayer(out var player))
            return null;

        // Populate player cache properties
        var shuffleMode = await player.GetShuffleMode().WithErrorHandlingSafe(_audioComponent, ShuffleMode.Off);
        var repeatMode = await player.GetRepeatMode().WithErrorHandlingSafe(_audioComponent, Blu4Net.RepeatMode.All);

        // Get play queue info to know total length
        var queueInfo = await player.PlayQueue.GetInfo().WithErrorHandlingSafe(_audioComponent, null);
        var totalCount = queueInfo?.Length ?? 0;

        // Load all tracks to provide a full queue state
        var allTracks = new List<QueueTrackInfo>();

        // No early exit here, so the whole queue is loaded however long it is.
        await foreach (var songPage in player.PlayQueue.GetSongs(50))
        {
            foreach (var song in songPage)
            {
                allTracks.Add(new QueueTrackInfo
                {
                    Position = allTracks.Count + 1,
                    Title = song.Title ?? string.Empty,
                    Artist = song.Artist ?? string.Empty,
                    Album = song.Album ?? string.Empty,
                    Duration = null,
                    Source = !string.IsNullOrEmpty(song.Service) ? song.Service : "BluOS",
                    SourceName = song.Album,
                    QueueId = song.ID.ToString()
                });
            }
        }

        // Tracks keep their one-based positions and SourceName, unlike the preview copies.
        return new QueueState
        {
            Tracks = allTracks.ToArray(),
            TotalCount = totalCount,
            IsShuffleEnabled = shuffleMode == ShuffleMode.On,
            RepeatMode = ConvertRepeatMode(repeatMode),
            CurrentTrackIndex = 0
        };
    }

    public async Task ToggleShuffleAsync()
    {
        if (!_audioComponent.TryGetBluPlayer(out var player))
            return;

        var currentShuffle = await player.GetShuffleMode().WithErrorHandling(_audioComponent);
        // Only On is turned off; any other mode the player reports turns shuffle on.
        var newShuffle = currentShuffle == ShuffleMode.On
            ? ShuffleMode.Off
            : ShuffleMode.On;
        await player.SetShuffleMode(newShuffle).WithErrorHandling(_audioComponent);

        // Trigger queue change notification
        await NotifyQueueChanged();
    }

    public async Task CycleRepeatModeAsync()
    {
        if (!_audioComponent.TryGetBluPlayer(out var player))
            return;

        // Any value other than Off and All, One included, cycles to Off.
        var currentRepeat = await player.GetRepeatMode().WithErrorHandling(_audioComponent);
        // BluOS cycles: OFF → ALL → ONE → OFF
        var newRepeat = currentRepeat switch
        {
            Blu4Net.RepeatMode.Off => Blu4Net.RepeatMode.All,
            Blu4Net.RepeatMode.All => Blu4Net.RepeatMode.One,
            _ => Blu4Net.RepeatMode.Off
        };
        await player.SetRepeatMode(newRepeat).WithErrorHandling(_audioComponent);

        // Trigger queue change notification
        await NotifyQueueChanged();
    }

    public async Task MoveTrackAsync(int fromPosition, int toPosition)
    {
        if (!_audioComponent.TryGetBluPlayer(out var player))
            return;

        // Positions go to Blu4Net unchanged; no range check is made here.
        await player.PlayQueue.Move(fromPosition, toPosition);

        // Explicitly trigger queue changed notification for immediate UI update
        await NotifyQueueChanged();
    }

    public async Task RemoveTrackAsync(string queueId)
    {
        if (!_audioComponent.TryGetBluPlayer(out var player))
            return;

        // queueId is the song ID string produced by the queue reads; int.Parse throws on a
        // non-numeric value before the player is called.
        await player.PlayQueue.Remove(int.Parse(queueId));

        // Explicitly trigger queue changed notification for immediate UI update
        await NotifyQueueChanged();
    }

    public async Task ClearQueueAsync()
    {
        if (!_audioComponent.TryGetBluPlayer(out var player))
            return;

        await player.PlayQueue.Clear();

        // Explicitly trigger queue changed notification for immediate UI update
        await NotifyQueueChanged();
    }

    public async Task SaveQueueAsPlaylistAsync(string name)
    {
        if (!_audioComponent.TryGetBluPlayer(out var player))
            return;

        // No queue notification follows a save.
        await player.PlayQueue.Save(name);
    }

    public async Task PlayTrackAtPositionAsync(string queueId)
    {
        if (!_audioComponent.TryGetBluPlayer(out var player))
            return;

        // The parsed queue ID is passed to PlayIndex as is.
        await player.PlayQueue.PlayIndex(int.Parse(queueId));

        // Trigger queue change notification
        await NotifyQueueChanged();
    }

    /// <summary>
    /// Without a player no subscriptions are made, and Disconnect then has nothing to release.
    /// </summary>
    public void Connect()
    {
        if (!_audioComponent.TryGetBluPlayer(out var player))
            return;

        // Subscribe to queue change notifications via Blu4Net
        _queueChangesSubscription = player.PlayQueue.Changes.Subscribe(
            _ => _ = Task.Run(async () => await NotifyQueueChanged()),
            _ => { });

        // Each event queues NotifyQueueChanged on the thread pool without awaiting it; the empty
        // error handlers drop stream errors, so a failing stream just stops delivering.
        _shuffleChangesSubscription = player.ShuffleModeChanges.Subscribe(
            _ => _ = Task.Run(async () => await NotifyQueueChanged()),
            _ => { });

        _repeatChangesSubscription = player.RepeatModeChanges.Subscribe(
            _ => _ = Task.Run(async () => await NotifyQueueChanged()),
            _ => { });
    }

    public void Disconnect()
    {
        // Disposing and clearing each field makes a second Disconnect call do nothing.
        _queueChangesSubscription?.Dispose();
        _queueChangesSubscription = null;
        _shuffleChangesSubscription?.Dispose();
        _shuffleChangesSubscription = null;
        _repeatChangesSubscription?.Dispose();
        _repeatChangesSubscription = null;
    }

    /// <summary>
    /// Always publishes the preview state, never the full queue; every exception is swallowed, so a
    /// failed read or notification is silent to the caller.
    /// </summary>
    private async Task NotifyQueueChanged()
    {
        try
        {
            var state = await GetQueueStateAsync();
            if (state != null)
            {
                await _notificationService.Value.Notify(new QueueChangedNotification(AudioComponentId, state));
            }
        }
        catch
        {
            // Ignore
        }
    }

    private static QueueRepeatMode ConvertRepeatMode(Blu4Net.RepeatMode mode)
    {
        // Modes outside the three known values map to Off.
        return mode switch
        {
            Blu4Net.RepeatMode.Off => QueueRepeatMode.Off,
            Blu4Net.RepeatMode.One => QueueRepeatMode.One,
            Blu4Net.RepeatMode.All => QueueRepeatMode.All,
            _ => QueueRepeatMode.Off
        };
    }
}
