/*
 * Loads the controlled music player's play queue into track rows and moves tracks on request. The
 * player and its queue capability are looked up anew on every refresh and move, so a change of
 * player shows on the next load. Each move is followed by a full reload.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Controls;
using ValsaNia.Utilities;
using ICommand = System.Windows.Input.ICommand;

namespace ValsaNia.Features.QueueManagement.Controls;

/// <summary>
/// The play queue of the controlled music player, for the queue management window and secondary mode:
/// the tracks (loaded on creation and by Refresh) and moving a track to another position (drag and drop).
/// </summary>
public class QueueManagementWindowViewModel : BaseViewModel
{
    private readonly IControlledAudioComponentResolver _controlledComponents;
    private readonly IAudioComponentCapabilitiesResolver _capabilities;

    public QueueManagementWindowViewModel(IServiceProvider serviceProvider)
    {
        _controlledComponents = serviceProvider.GetRequiredService<IControlledAudioComponentResolver>();
        _capabilities = serviceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();
        // A parameter that is not a MoveTrackParams becomes null, and the move is skipped.
        MoveTrackCommand = new RelayCommand(p => _ = MoveTrackAsync(p as MoveTrackParams));
        _ = RefreshAsync();
    }

    public ObservableCollection<QueueTrackItemViewModel> Tracks { get; } = [];

    public ICommand MoveTrackCommand { get; }

    public async Task RefreshAsync()
    {
        var queue = FindQueue();
        // Awaiting before Clear keeps the old rows on screen until the new state arrives; with no
        // player or no queue the list ends up empty.
        var state = queue is null ? null : await queue.GetFullQueueStateAsync();
        Tracks.Clear();
        foreach (var track in state?.Tracks ?? [])
        {
            Tracks.Add(new QueueTrackItemViewModel
            {
                Position = track.Position,
                Title = track.Title,
                Artist = track.Artist,
                Album = track.Album,
                Duration = track.Duration is { } d ? d.ToString(d.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss") : string.Empty,
                Source = track.Source ?? string.Empty,
                SourceName = track.SourceName ?? string.Empty,
                AlbumArtUrl = track.AlbumArtUrl,
                QueueId = track.QueueId ?? string.Empty,
                IsUserQueued = track.IsUserQueued,
                CanEdit = queue!.SupportsQueueEditing && !state!.IsReadOnly,
            });
        }
    }

    private async Task MoveTrackAsync(MoveTrackParams? move)
    {
        if (move is not null && FindQueue() is { SupportsQueueEditing: true } queue)
        {
            await queue.MoveTrackAsync(move.FromPosition, move.ToPosition);
            // Reloading after the move gives every row its new position.
            await RefreshAsync();
        }
    }

    private IQueueCapability? FindQueue()
    {
        var player = _controlledComponents.FindControlledAudioComponent(AudioComponentType.MusicPlayer);
        return player is null ? null : _capabilities.GetCapabilitiesFor(player).FindCapability<IQueueCapability>();
    }
}
