/*
 * View model for a control card that shows the track now playing on an attached audio component:
 * name, artists, a like-state icon, a playback-source label and album art. Track data reaches it
 * in two ways: it is pulled through the component's now-playing capability on attach and on
 * reconnect, and it is pushed through now-playing notifications filtered by component id. Both
 * paths end in the synchronous UpdateNowPlaying(track) on the dispatcher. That method sets the
 * bound properties and picks how album art is loaded. _loadedAlbumArtUrl is shared between that
 * method, Detach and the background URL loader, so that a late download for a track that is no
 * longer current is thrown away.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Mac.Controls.General;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.MusicPlayerControls;

public class MusicPlayerNowPlayingControlViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel,
    INotificationListner<NowPlayingChangedNotification>
{
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly IGlobalExceptionHandler _globalExceptionHandler;
    private readonly IDispatcherService _dispatcherService;

    private string _trackName = string.Empty;
    private string _artists = string.Empty;
    private string _heartIcon = "\uEB51";
    private IImage? _albumArtSource;
    /// <summary>
    /// URL of the art most recently asked for, not necessarily one already shown; an in-flight
    /// download compares against it before applying its bitmap.
    /// </summary>
    private string? _loadedAlbumArtUrl;

    /// <summary>
    /// Cached in Attach so the like button can be shown or hidden per track without resolving
    /// capabilities again.
    /// </summary>
    private bool _supportsLiking;

    private string _playbackSourceText = string.Empty;
    private bool _playbackSourceVisibility;

    public MusicPlayerNowPlayingControlViewModel(
        ICommandService commandService,
        IGlobalExceptionHandler globalExceptionHandler,
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider) :
        base(notificationService, dispatcherService,
            new[] { AudioComponentStatus.Connected })
    {
        _globalExceptionHandler = globalExceptionHandler;
        _dispatcherService = dispatcherService;
        _capabilitiesProvider = capabilitiesProvider;
        // The command can execute only while the base class's CanInteract is true.
        LikeCommand = new ServiceCommand(commandService, globalExceptionHandler, "22523037-47FC-40CC-AD5C-7E3936624379",
            () => CanInteract);
    }

    public string TrackName
    {
        get => _trackName;
        set => SetField(ref _trackName, value);
    }

    public string Artists
    {
        get => _artists;
        set => SetField(ref _artists, value);
    }

    public string HeartIcon
    {
        get => _heartIcon;
        set => SetField(ref _heartIcon, value);
    }

    public IImage? AlbumArtSource
    {
        get => _albumArtSource;
        set
        {
            var oldValue = _albumArtSource;
            // The replaced image is disposed only when SetField reports a change, so setting the
            // same instance again never disposes the image still on screen.
            if (SetField(ref _albumArtSource, value))
            {
                (oldValue as IDisposable)?.Dispose();
            }
        }
    }

    public string PlaybackSourceText
    {
        get => _playbackSourceText;
        set => SetField(ref _playbackSourceText, value);
    }

    public bool PlaybackSourceVisibility
    {
        get => _playbackSourceVisibility;
        set => SetField(ref _playbackSourceVisibility, value);
    }


    private bool _likeButtonVisibility = true;
    public bool LikeButtonVisibility
    {
        get => _likeButtonVisibility;
        set => SetField(ref _likeButtonVisibility, value);
    }

    public ICommand LikeCommand { get; }

    public override async Task Attach(IAudioComponent audioComponent)
    {
        // Computed before base.Attach and the first update, because UpdateNowPlaying reads it to
        // decide LikeButtonVisibility.
        _supportsLiking = _capabilitiesProvider.GetCapabilitiesFor(audioComponent)
            .FindCapability<IToggleLikeSongCapability>() is not null;

        await base.Attach(audioComponent);

        if (audioComponent.Status == AudioComponentStatus.Connected)
        {
            await UpdateNowPlaying();
        }

    }

    public override async Task Detach()
    {
        // Clearing the URL makes any download still in flight fail its match check and dispose its
        // bitmap instead of showing it on a detached card.
        _loadedAlbumArtUrl = null;
        AlbumArtSource = null;
        await base.Detach();
    }

    protected override Task OnNowPlayingChangedNotification(NowPlayingChangedNotification notification)
    {
        // Notifications for other components, or arriving while nothing is attached, are ignored.
        if (notification.AudioComponentId != AttachedAudioComponent?.Id)
            return Task.CompletedTask;

        // Property setters raise change notifications for the UI, so the update runs through the
        // dispatcher.
        return _dispatcherService.InvokeAsync(() => UpdateNowPlaying(notification.CurrentTrackInfo));
    }

    protected override async Task OnAudioComponentStatusChangedNotification(
        AudioComponentStatusChangedNotification notification)
    {
        await base.OnAudioComponentStatusChangedNotification(notification);

        if (notification.NewStatus == AudioComponentStatus.Connected)
            await UpdateNowPlaying();
    }

    private async Task UpdateNowPlaying()
    {
        var player = AttachedAudioComponent;
        if (player is null)
            return;

        var nowPlayable = _capabilitiesProvider.GetCapabilitiesFor(player)
            .FindCapability<INowPlayingUpdatesCapability>();
        if (nowPlayable is null)
            return;

        var track = await nowPlayable.GetWhatsNowPlaying();

        // The fetch is awaited, so the component may have been detached or swapped meanwhile; a
        // stale result is dropped rather than overwriting the new component's display.
        if (player != AttachedAudioComponent)
            return;

        await _dispatcherService.InvokeAsync(() => UpdateNowPlaying(track));
    }

    private void UpdateNowPlaying(CurrentTrackInfo? track)
    {
        // A null track means nothing is playing: every field is blanked and both the like button
        // and the source label are hidden.
        if (track is null)
        {
            TrackName = string.Empty;
            Artists = string.Empty;
            HeartIcon = string.Empty;
            PlaybackSourceText = string.Empty;
            PlaybackSourceVisibility = false;
            LikeButtonVisibility = false;
            _loadedAlbumArtUrl = null;
            AlbumArtSource = null;
            return;
        }

        var isValsaNiaPlayback = track.PlaybackOrigin == PlaybackOrigin.ValsaNiaStream;

        TrackName = track.TrackName;
        Artists = track.Artists;
        HeartIcon = track.IsLiked ? "\uEB52" : "\uEB51";
        PlaybackSourceText = isValsaNiaPlayback ? "Streaming from HiFi Control" : string.Empty;
        PlaybackSourceVisibility = isValsaNiaPlayback;
        // The like button shows only for playback not streamed by the app itself, and only when
        // the component has the like capability.
        LikeButtonVisibility = !isValsaNiaPlayback && _supportsLiking;
        // Art selection: a new non-empty URL starts a background download. Otherwise raw bytes are
        // decoded if present, and an empty URL with no bytes clears the image. With the same URL
        // as before and no bytes, none of the branches run and the current image stays.
        if (!string.IsNullOrEmpty(track.AlbumArtUrl) && _loadedAlbumArtUrl != track.AlbumArtUrl)
        {
            var albumArtUrl = track.AlbumArtUrl!;
            // The download is not awaited; it applies its result later only if the URL still
            // matches.
            _ = LoadAlbumArtFromUrlAsync(albumArtUrl);
        }
        else if (track.AlbumArtData != null)
        {
            LoadAlbumArtFromData(track.AlbumArtData);
        }
        else if (string.IsNullOrEmpty(track.AlbumArtUrl))
        {
            AlbumArtSource = null;
        }

        // Recorded right after starting the download, so the loader's later comparison sees this
        // URL unless a newer track or Detach has replaced it.
        _loadedAlbumArtUrl = track.AlbumArtUrl;
    }

    private void LoadAlbumArtFromData(byte[] albumArtData)
    {
        try
        {
            using var stream = new MemoryStream(albumArtData, writable: false);
            AlbumArtSource = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            // Undecodable bytes are reported without ending the app, and the previous image stays
            // in place.
            _globalExceptionHandler.HandleException(ex, terminateApplication: false);
        }
    }

    private async Task LoadAlbumArtFromUrlAsync(string albumArtUrl)
    {
        // A URL that is not absolute loads nothing, and the earlier image remains.
        if (!Uri.TryCreate(albumArtUrl, UriKind.Absolute, out var uri))
        {
            return;
        }

        var bitmap = await RemoteImageLoader.LoadAsync(
            uri,
            Array.Empty<Uri>(),
            NullLogger.Instance);

        // The bitmap is applied only if this URL is still the latest requested. Otherwise, or if
        // loading returned null, any bitmap is disposed here because no property will take
        // ownership of it.
        if (bitmap is not null && _loadedAlbumArtUrl == albumArtUrl)
        {
            await _dispatcherService.InvokeAsync(() => AlbumArtSource = bitmap);
        }
        else
        {
            (bitmap as IDisposable)?.Dispose();
        }
    }
}
