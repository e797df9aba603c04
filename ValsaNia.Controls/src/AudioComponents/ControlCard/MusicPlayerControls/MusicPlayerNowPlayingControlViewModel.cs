/*
 * A view model that shows the attached component's current track: its name, artists, like state,
 * playback source and album art. Track data arrives in two ways. It is pulled from the now-playing
 * capability when the component attaches or becomes Connected, and it is pushed in now-playing
 * notifications, which are filtered to the attached component. Both paths end in the same
 * synchronous update, which resets every display property when there is no track. Album art comes
 * either from a downloaded URL or from raw image bytes. The last URL handled is recorded so that
 * repeats are not fetched again and a late download cannot overwrite a newer track's art.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Controls.Commands;
using ValsaNia.Utilities;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.ErrorHandling;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls
{
    public class MusicPlayerNowPlayingControlViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel, INotificationListner<NowPlayingChangedNotification>
    {
        private string _trackName = string.Empty;
        public string TrackName
        {
            get => _trackName;
            set => SetField(ref _trackName, value);
        }

        private string _artists = string.Empty;
        public string Artists
        {
            get => _artists;
            set => SetField(ref _artists, value);
        }

        /// <summary>
        /// Starts as the glyph used for a track that is not liked; UpdateNowPlaying switches
        /// between the two glyphs by IsLiked.
        /// </summary>
        private string _heartIcon = "\uEB51";
        public string HeartIcon
        {
            get => _heartIcon;
            set => SetField(ref _heartIcon, value);
        }

        /// <summary>
        /// URL of the most recently handled track's art; it drives both the skip-if-unchanged check
        /// and the stale-download check in LoadAlbumArtFromUrlAsync.
        /// </summary>
        private string? _loadedAlbumArtUrl;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
        private readonly IGlobalExceptionHandler _globalExceptionHandler;
        private readonly IDispatcherService _dispatcherService;

        private ImageSource? _albumArtSource;
        public ImageSource? AlbumArtSource
        {
            get => _albumArtSource;
            set => SetField(ref _albumArtSource, value);
        }

        private string _playbackSourceText = string.Empty;
        public string PlaybackSourceText
        {
            get => _playbackSourceText;
            set => SetField(ref _playbackSourceText, value);
        }

        private Visibility _playbackSourceVisibility = Visibility.Collapsed;
        public Visibility PlaybackSourceVisibility
        {
            get => _playbackSourceVisibility;
            set => SetField(ref _playbackSourceVisibility, value);
        }

        private Visibility _likeButtonVisibility;
        public Visibility LikeButtonVisibility
        {
            get => _likeButtonVisibility;
            set => SetField(ref _likeButtonVisibility, value);
        }

        public ICommand LikeCommand { get; }

        public MusicPlayerNowPlayingControlViewModel(ICommandService commandService, IGlobalExceptionHandler globalExceptionHandler, INotificationService notificationService, IDispatcherService dispatcherService, IAudioComponentCapabilitiesResolver capabilitiesProvider)
            : base(notificationService, dispatcherService, AudioComponentStatus.Connected)
        {
            _globalExceptionHandler = globalExceptionHandler;
            _dispatcherService = dispatcherService;
            _capabilitiesProvider = capabilitiesProvider;
            
            LikeCommand = new ServiceCommand(commandService, globalExceptionHandler, "22523037-47FC-40CC-AD5C-7E3936624379");

			// Registered with main-thread dispatch, so notification handlers can set bound
			// properties directly.
			notificationService.RegisterListener(this, distpatchOnMainThread: true);
        }

        public override async Task Attach(IAudioComponent? audioComponent)
        {
            await base.Attach(audioComponent);

            if (audioComponent.Status == AudioComponentStatus.Connected)
            {
                await UpdateNowPlaying();
            }
        }

        public override async Task Detach()
        {
            await base.Detach();
        }

        /// <summary>
        /// Uses the track info carried in the notification instead of querying the capability
        /// again; notifications for other components are ignored.
        /// </summary>
        protected override Task OnNowPlayingChangedNotification(NowPlayingChangedNotification notification)
        {
            if (notification.AudioComponentId != AttachedAudioComponent?.Id)
                return Task.CompletedTask;
            
            UpdateNowPlaying(notification.CurrentTrackInfo);
            return Task.CompletedTask;
        }

        protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
        {
            await base.OnAudioComponentStatusChangedNotification(notification);

            if (notification.NewStatus == AudioComponentStatus.Connected)
            {
                await UpdateNowPlaying();
            }
        }

        /// <summary>
        /// Returns early, leaving the current display untouched, when nothing is attached or the
        /// component lacks the now-playing capability.
        /// </summary>
        private async Task UpdateNowPlaying()
        {
            var audioComponent =  AttachedAudioComponent;

            if (audioComponent == null) return;

            var nowPlayingCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent!).FindCapability<INowPlayingUpdatesCapability>();

            if (nowPlayingCapability == null) return;

            UpdateNowPlaying(await nowPlayingCapability!.GetWhatsNowPlaying());
        }

        /// <summary>
        /// A null track clears all text, hides the source label and drops both the art and the
        /// recorded URL, so the next track's art always loads.
        /// </summary>
        private void UpdateNowPlaying(CurrentTrackInfo? track)
        {
            if (track == null)
            {
                TrackName = string.Empty;
                Artists = string.Empty;
                HeartIcon = string.Empty;
                PlaybackSourceText = string.Empty;
                PlaybackSourceVisibility = Visibility.Collapsed;
                LikeButtonVisibility = Visibility.Visible;

                _loadedAlbumArtUrl = null;
                AlbumArtSource = null;
                return;
            }

            // Tracks streamed directly show the source label and hide the like button; every other
            // origin does the opposite.
            var isDirectStream = track.PlaybackOrigin == PlaybackOrigin.ValsaNiaStream;

            TrackName = track.TrackName;
            Artists = track.Artists;
            HeartIcon = track.IsLiked ? "\uEB52" : "\uEB51";
            PlaybackSourceText = isDirectStream ? "Streaming from HiFi Control" : string.Empty;
            PlaybackSourceVisibility = isDirectStream ? Visibility.Visible : Visibility.Collapsed;
            LikeButtonVisibility = isDirectStream ? Visibility.Collapsed : Visibility.Visible;

            // Art selection, by example: a new non-empty URL starts a download. The same URL as
            // last time with no bytes leaves the current image as it is. An empty URL with bytes
            // decodes the bytes. An empty URL without bytes clears the image.
            if (!string.IsNullOrEmpty(track.AlbumArtUrl) && _loadedAlbumArtUrl != track.AlbumArtUrl)
            {
                var url = track.AlbumArtUrl;
                // The download is started without being awaited, so the text fields update at once
                // and the image follows later.
                _ = LoadAlbumArtFromUrlAsync(url);
            }
            else if (track.AlbumArtData != null)
            {
                LoadAlbumArtFromData(track.AlbumArtData);
            }
            else if (string.IsNullOrEmpty(track.AlbumArtUrl))
            {
                AlbumArtSource = null;
            }

            // Recorded after the download has started, so the comparison in
            // LoadAlbumArtFromUrlAsync checks against the URL of the newest track handled.
            _loadedAlbumArtUrl = track.AlbumArtUrl;
        }

        private void LoadAlbumArtFromData(byte[] albumArtData)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad makes the decoder read the entire stream during EndInit, so the
                // MemoryStream is not needed afterwards; Freeze makes the bitmap immutable and
                // usable across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(albumArtData);
                bitmap.EndInit();
                bitmap.Freeze();

                AlbumArtSource = bitmap;
            }
            catch (Exception ex)
            {
                // Undecodable bytes are passed to the handler, and the previous image stays in
                // place.
                _globalExceptionHandler.HandleException(ex, false);
            }
        }

        private async Task LoadAlbumArtFromUrlAsync(string albumArtUrl)
        {
            var bitmap = await ImageHelper.DownloadImageAsync(albumArtUrl);

            // Applied only when the download returned an image and no later track has recorded a
            // different URL in the meantime, so an old download is discarded.
            if (bitmap != null && _loadedAlbumArtUrl == albumArtUrl)
            {
                await _dispatcherService.InvokeAsync(() =>
                {
                    AlbumArtSource = bitmap;
                });
            }
        }
    }
}
