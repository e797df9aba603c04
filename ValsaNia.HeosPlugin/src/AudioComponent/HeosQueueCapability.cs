/*
 * Connects a HEOS player's play queue to the host's queue feature. It reads play mode, now-playing
 * media and queue pages from the component's HEOS client and maps them into QueueState snapshots.
 * It also sends edits such as shuffle, repeat, move, remove, clear, save and jump to the client.
 * When a stream playback registry is supplied and returns an override for this component, that
 * override is used instead of HEOS data in both read methods. After Connect subscribes, most edits
 * and every play-mode, queue or now-playing event for this player call NotifyQueueChanged, which
 * rebuilds the short queue view and publishes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.HeosClient.Events;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

internal class HeosQueueCapability : IQueueCapability, IHeosAudioComponentCapability
{
   private readonly HeosAudioComponent _component;
   private readonly INotificationService _notificationService;
   /// <summary>
   /// Optional. When it is null, both read methods go straight to the HEOS client.
   /// </summary>
   private readonly IValsaNiaStreamPlaybackRegistry? _streamPlaybackRegistry;
   /// <summary>
   /// The three subscriptions are created by Connect, each filtered to this component's PlayerId,
   /// and Disconnect disposes and clears them.
   /// </summary>
   private IDisposable? _playModeChangedSubscription;
   private IDisposable? _queueChangedSubscription;
   private IDisposable? _nowPlayingChangedSubscription;

   public HeosQueueCapability(
      HeosAudioComponent heosAudioComponent,
      INotificationService notificationService,
      IValsaNiaStreamPlaybackRegistry? streamPlaybackRegistry = null)
   {
      _component = heosAudioComponent;
      _notificationService = notificationService;
      _streamPlaybackRegistry = streamPlaybackRegistry;
   }

   /// <summary>
   /// This id is the key for the registry override lookup and for every QueueChangedNotification
   /// this class sends.
   /// </summary>
   public string AudioComponentId => _component.Id;
   public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;
   public bool SupportsQueueEditing => true;

   public async Task<QueueState?> GetQueueStateAsync()
   {
      // A registry override is returned even when the component has no HEOS client, because the
      // client check comes after it.
      var streamQueueOverride = _streamPlaybackRegistry?.GetQueueStateOverride(AudioComponentId);
      if (streamQueueOverride != null)
      {
         return streamQueueOverride;
      }

      // Returning null here means the queue cannot be read, which is different from the empty
      // QueueState returned further down.
      if (_component.HeosClient == null) return null;

      try
      {
         var playMode = await _component.HeosClient.GetPlayModeAsync(_component.PlayerId)
                                      .WithErrorHandling(_component).ConfigureAwait(false);
         var nowPlaying = await _component.HeosClient.GetNowPlayingMediaAsync(_component.PlayerId)
                                        .WithErrorHandling(_component).ConfigureAwait(false);
      // Only the first 100 queue entries are fetched, and the current track is searched for only
      // in that window; if the current track lies beyond it, currentTrackIndex stays -1.
      var queueItems = await _component.HeosClient.GetQueueAsync(_component.PlayerId, start: 0, count: 100)
                                      .WithErrorHandling(_component).ConfigureAwait(false);

      // With no queue data the result is still built, so shuffle and repeat come from the play
      // mode, CurrentTrackIndex keeps its default and no tracks are listed.
      if (queueItems == null)
      {
         return new QueueState
         {
            Tracks = Array.Empty<QueueTrackInfo>(),
            TotalCount = 0,
            IsShuffleEnabled = playMode?.Shuffle ?? false,
            RepeatMode = ConvertRepeatMode(playMode?.Repeat ?? ValsaNia.HeosClient.Models.RepeatMode.Off)
         };
      }

      int totalItems = queueItems.Count;

      // This is the now-playing QueueId, or 0 when there is no now-playing data; the loop turns it
      // into a zero-based list position.
      int currentIndex = nowPlaying?.QueueId ?? 0;
      int currentTrackIndex = -1;
      for (int i = 0; i < queueItems.Count; i++)
      {
         if (queueItems[i].QueueId == currentIndex)
         {
            currentTrackIndex = i;
            break;
         }
      }

      // Takes up to three tracks after the current one, and their Position starts again at 1. For
      // example, with 10 items and the current track at index 4, items 5, 6 and 7 become positions
      // 1 to 3. If no current track was found (-1), Skip(0) returns the first three items.
      var upcomingItems = queueItems.Skip(currentTrackIndex + 1).Take(3).ToArray();
      var tracks = upcomingItems.Select((item, i) => new QueueTrackInfo
      {
         Position = i + 1,
         Title = item.Song,
         Artist = item.Artist ?? string.Empty,
         Album = item.Album ?? string.Empty,
         AlbumArtUrl = item.ImageUrl,
         Duration = null,
         Source = "HEOS",
         SourceName = item.Album,
         QueueId = item.QueueId.ToString()
      }).ToArray();

      // Counts the tracks after the current one: 10 items with current index 4 gives 10 - 4 - 1 =
      // 5. If no current track was found (-1), it gives the whole list count.
      int remainingCount = Math.Max(0, totalItems - currentTrackIndex - 1);

      return new QueueState
      {
         Tracks = tracks,
         TotalCount = remainingCount,
         IsShuffleEnabled = playMode?.Shuffle ?? false,
         RepeatMode = ConvertRepeatMode(playMode?.Repeat ?? ValsaNia.HeosClient.Models.RepeatMode.Off),
         CurrentTrackIndex = currentTrackIndex
      };
      }
      catch
      {
         // An exception thrown by the fetches or the mapping is turned into a null result.
         return null;
      }
   }

   public async Task<QueueState?> GetFullQueueStateAsync()
   {
      var streamQueueOverride = _streamPlaybackRegistry?.GetQueueStateOverride(
         AudioComponentId,
         fullQueue: true);
      if (streamQueueOverride != null)
      {
         return streamQueueOverride;
      }

      if (_component.HeosClient == null) return null;

      try
      {
         var playMode = await _component.HeosClient.GetPlayModeAsync(_component.PlayerId)
                                       .WithErrorHandling(_component).ConfigureAwait(false);
         var nowPlaying = await _component.HeosClient.GetNowPlayingMediaAsync(_component.PlayerId)
                                         .WithErrorHandling(_component).ConfigureAwait(false);

      // Get ALL queue items by paging through
      var allItems = new List<ValsaNia.HeosClient.Models.HeosQueueItem>();
      // The loop pages through the queue 100 items at a time. With 250 items it requests offsets
      // 0, 100 and 200, and stops because the last page holds only 50. With exactly 200 items, a
      // third request is made and stops the loop if it comes back empty or null.
      int start = 0;
      const int pageSize = 100;

      while (true)
      {
         var pageItems = await _component.HeosClient.GetQueueAsync(_component.PlayerId, start: start, count: pageSize)
                                        .WithErrorHandling(_component).ConfigureAwait(false);
         if (pageItems == null || pageItems.Count == 0)
         {
            break;
         }

         allItems.AddRange(pageItems);
         if (pageItems.Count < pageSize)
         {
            break; // No more items
         }

         start += pageSize;
      }

      int currentIndex = nowPlaying?.QueueId ?? 0;
      int currentTrackIndex = -1;
      for (int i = 0; i < allItems.Count; i++)
      {
         if (allItems[i].QueueId == currentIndex)
         {
            currentTrackIndex = i;
            break;
         }
      }

      // Position counts from 1 across the whole queue, unlike GetQueueStateAsync, where it counts
      // only within the upcoming slice.
      var tracks = allItems.Select((item, i) => new QueueTrackInfo
      {
         Position = i + 1,
         Title = item.Song,
         Artist = item.Artist ?? string.Empty,
         Album = item.Album ?? string.Empty,
         AlbumArtUrl = item.ImageUrl,
         Duration = null,
         Source = "HEOS",
         SourceName = item.Album,
         QueueId = item.QueueId.ToString()
      }).ToArray();

      return new QueueState
      {
         Tracks = tracks,
         TotalCount = allItems.Count,
         IsShuffleEnabled = playMode?.Shuffle ?? false,
         RepeatMode = ConvertRepeatMode(playMode?.Repeat ?? ValsaNia.HeosClient.Models.RepeatMode.Off),
         CurrentTrackIndex = currentTrackIndex
      };
      }
      catch
      {
         return null;
      }
   }

   public async Task ToggleShuffleAsync()
   {
      if (_component.HeosClient == null) return;

      // The current play mode is read first so that only shuffle is flipped and the repeat setting
      // is sent back unchanged. If the read gives null, nothing is set, but a notification is
      // still sent.
      var playMode = await _component.HeosClient.GetPlayModeAsync(_component.PlayerId)
                                   .WithErrorHandling(_component).ConfigureAwait(false);
      if (playMode != null)
      {
         await _component.HeosClient.SetPlayModeAsync(
            _component.PlayerId,
            playMode.Repeat,
            !playMode.Shuffle)
                  .WithErrorHandling(_component).ConfigureAwait(false);
      }

      await NotifyQueueChanged();
   }

   public async Task CycleRepeatModeAsync()
   {
      if (_component.HeosClient == null) return;

      var playMode = await _component.HeosClient.GetPlayModeAsync(_component.PlayerId)
                                   .WithErrorHandling(_component).ConfigureAwait(false);
      if (playMode != null)
      {
         // Cycles Off to All to One and back to Off; any other value moves to Off.
         var nextMode = playMode.Repeat switch
         {
            ValsaNia.HeosClient.Models.RepeatMode.Off => ValsaNia.HeosClient.Models.RepeatMode.All,
            ValsaNia.HeosClient.Models.RepeatMode.All => ValsaNia.HeosClient.Models.RepeatMode.One,
            ValsaNia.HeosClient.Models.RepeatMode.One => ValsaNia.HeosClient.Models.RepeatMode.Off,
            _ => ValsaNia.HeosClient.Models.RepeatMode.Off
         };

         await _component.HeosClient.SetPlayModeAsync(
            _component.PlayerId,
            nextMode,
            playMode.Shuffle)
                  .WithErrorHandling(_component).ConfigureAwait(false);
      }

      await NotifyQueueChanged();
   }

   public async Task MoveTrackAsync(int fromPosition, int toPosition)
   {
      if (_component.HeosClient == null) return;
      // Both positions go to the client unchanged, with no range check here.
      await _component.HeosClient.MoveQueueItemAsync(_component.PlayerId, fromPosition, toPosition);
      await NotifyQueueChanged();
   }

   public async Task RemoveTrackAsync(string queueId)
   {
      if (_component.HeosClient == null) return;
      // queueId is expected to be the text form of a HEOS integer QueueId, as produced by
      // QueueTrackInfo.QueueId; int.Parse throws FormatException on non-numeric text and
      // OverflowException on values outside the int range.
      await _component.HeosClient.RemoveFromQueueAsync(_component.PlayerId, new[] { int.Parse(queueId) });
      await NotifyQueueChanged();
   }

   public async Task ClearQueueAsync()
   {
      if (_component.HeosClient == null) return;
      await _component.HeosClient.ClearQueueAsync(_component.PlayerId);
      await NotifyQueueChanged();
   }

   public async Task SaveQueueAsPlaylistAsync(string name)
   {
      if (_component.HeosClient == null) return;
      // No notification is sent, since saving a playlist does not change the queue.
      await _component.HeosClient.SaveQueueAsync(_component.PlayerId, name);
   }

   public async Task PlayTrackAtPositionAsync(string queueId)
   {
      if (_component.HeosClient == null) return;
      // Playback jumps by the HEOS QueueId, not by list position, so the value must come from a
      // QueueTrackInfo rather than from its Position.
      await _component.HeosClient.PlayQueueItemAsync(_component.PlayerId, int.Parse(queueId));
      await NotifyQueueChanged();
   }

   /// <summary>
   /// Does nothing when there is no client yet, so calling Connect again once a client exists is
   /// what creates the subscriptions. Calling it twice without Disconnect disposes the earlier
   /// subscriptions first.
   /// </summary>
   public void Connect()
   {
      if (_component.HeosClient == null) return;

      // The earlier subscription is disposed before it is replaced, so a repeated Connect does not
      // leave two handlers on the same event.
      _playModeChangedSubscription?.Dispose();
      _playModeChangedSubscription = _component.HeosClient.Events
                                               .OfType<PlayerPlayModeChangedEvent>()
                                               .Where(e => e.PlayerId == _component.PlayerId)
                                               .Subscribe(e =>
                                               {
                                                  // The refresh runs in a discarded Task so the event
                                                  // callback returns without waiting;
                                                  // NotifyQueueChanged catches its own exceptions, so
                                                  // the discarded task does not carry them.
                                                  _ = Task.Run(async () => { await NotifyQueueChanged(); });
                                               });

      _queueChangedSubscription?.Dispose();
      _queueChangedSubscription = _component.HeosClient.Events
                                            .OfType<PlayerQueueChangedEvent>()
                                            .Where(e => e.PlayerId == _component.PlayerId)
                                            .Subscribe(e =>
                                            {
                                               _ = Task.Run(async () => { await NotifyQueueChanged(); });
                                            });

      _nowPlayingChangedSubscription?.Dispose();
      _nowPlayingChangedSubscription = _component.HeosClient.Events
                                                 .OfType<PlayerNowPlayingChangedEvent>()
                                                 .Where(e => e.PlayerId == _component.PlayerId)
                                                 .Subscribe(e =>
                                                 {
                                                    _ = Task.Run(async () => { await NotifyQueueChanged(); });
                                                 });
   }

   /// <summary>
   /// Each disposal is null-conditional, so Disconnect also runs when Connect never subscribed, for
   /// example when it returned early because there was no client.
   /// </summary>
   public void Disconnect()
   {
      _playModeChangedSubscription?.Dispose();
      _playModeChangedSubscription = null;
      _queueChangedSubscription?.Dispose();
      _queueChangedSubscription = null;
      _nowPlayingChangedSubscription?.Dispose();
      _nowPlayingChangedSubscription = null;
   }

   /// <summary>
   /// Publishes the short view from GetQueueStateAsync, not the full queue. A null state sends
   /// nothing, and every exception is caught so event-driven and edit-driven calls never fail
   /// because of a refresh.
   /// </summary>
   private async Task NotifyQueueChanged()
   {
      try
      {
         var state = await GetQueueStateAsync();
         if (state != null)
         {
            await _notificationService.Notify(new QueueChangedNotification(AudioComponentId, state));
         }
      }
      catch
      {
      }
   }

   /// <summary>
   /// Maps the HEOS repeat values to the contract enum; any value not listed maps to Off.
   /// </summary>
   private static QueueRepeatMode ConvertRepeatMode(ValsaNia.HeosClient.Models.RepeatMode mode)
   {
      return mode switch
      {
         ValsaNia.HeosClient.Models.RepeatMode.All => QueueRepeatMode.All,
         ValsaNia.HeosClient.Models.RepeatMode.One => QueueRepeatMode.One,
         ValsaNia.HeosClient.Models.RepeatMode.Off => QueueRepeatMode.Off,
         _ => QueueRepeatMode.Off
      };
   }
}
