/*
 * Bridges the TIDAL desktop app to the plugin through Windows' global media transport controls,
 * and uses file, registry and process checks to report whether it is installed or running. The
 * constructor starts initialization without awaiting it, so until the session manager arrives
 * every command does nothing and every query returns null. Once the manager exists, each
 * SessionsChanged event triggers a rescan for a session whose app id contains TIDAL. The rescan
 * updates the shared _mediaControlSession field and re-attaches the handler that turns property
 * changes into CurrentTrackChanged events. Every awaited WinRT operation goes through
 * WithErrorHandling, so a failure becomes a logged default value rather than an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

internal class TidalDesktopApplicationService : ITidalDesktopApplicationService
{
    public event EventHandler<TidalSessionAvailabilityChangedEventArgs>? SessionAvailabilityChanged;
    public event EventHandler<CurrentTrackInfo>? CurrentTrackChanged;

    /// <summary>
    /// Stays null until InitializeAsync completes, and for good if the request fails;
    /// FindTidalSession returns early while it is null.
    /// </summary>
    private Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager? _mediaControlSessionManager;
    /// <summary>
    /// The one session that all commands and queries act on; it is null when no TIDAL session
    /// exists.
    /// </summary>
    private Windows.Media.Control.GlobalSystemMediaTransportControlsSession? _mediaControlSession;
    
    private readonly IUserSettings _userSettings;
    
    private readonly ILogger<TidalDesktopApplicationService> _logger;

    /// <summary>
    /// Serves as the process name, as the case-insensitive substring matched against session app
    /// ids and uninstall DisplayNames, as the install folder name, and as the track Source.
    /// </summary>
    private const string TidalProcessName = "TIDAL";
    private const string TidalRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public bool IsTidalSessionAvailable => _mediaControlSession != null;

    /// <summary>
    /// Re-read from settings on every access; only a value equal to True, ignoring case, turns it
    /// on, so null or any other value keeps warnings silent.
    /// </summary>
    internal bool ExtendedLoggingEnabled => 
        string.Equals(_userSettings.GetValue("ExtendedLogging"), "True", StringComparison.OrdinalIgnoreCase);

    public TidalDesktopApplicationService(
        IUserSettings userSettings,
        ILogger<TidalDesktopApplicationService> logger)
    {
        _userSettings = userSettings;
        _logger = logger;

        // Fire-and-forget: the constructor returns before the session manager exists, and
        // InitializeAsync catches every exception itself, so the discarded task never faults.
        _ = InitializeAsync();
    }

    #region Initialization

    private async Task InitializeAsync()
    {
        try
        {
            _mediaControlSessionManager = await Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager
                .RequestAsync()
                .AsTask()
                .WithErrorHandling(_logger, ExtendedLoggingEnabled);

            // WithErrorHandling turns a failed request into null, so reaching this return means no
            // session will ever be tracked.
            if (_mediaControlSessionManager == null)
                return;

            _mediaControlSessionManager.SessionsChanged += OnMediaControlSessionsChanged;
            FindTidalSession();
        }
        catch (Exception ex)
        {
            if (ExtendedLoggingEnabled)
            {
                _logger.LogWarning(ex, "Tidal: failed to initialize Windows Media session manager.");
            }
        }
    }

    private void OnMediaControlSessionsChanged(Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager sender, Windows.Media.Control.SessionsChangedEventArgs args)
    {
        FindTidalSession();
    }

    private void FindTidalSession()
    {
        if (_mediaControlSessionManager == null)
            return;

        var sessions = _mediaControlSessionManager.GetSessions();
        var previousSession = _mediaControlSession;

        if (previousSession != null)
        {
            // Detaching from the old session first keeps the handler from being attached twice
            // when the rescan below finds the same session again.
            previousSession.MediaPropertiesChanged -= OnMediaPropertiesChanged;
        }

        _mediaControlSession = null;

        foreach (var session in sessions)
        {
            // Only the first session whose app id contains TIDAL is taken; any later matches are
            // ignored.
            if (session.SourceAppUserModelId.Contains(TidalProcessName, StringComparison.OrdinalIgnoreCase))
            {
                _mediaControlSession = session;
                _mediaControlSession.MediaPropertiesChanged += OnMediaPropertiesChanged;
                break;
            }
        }

        // Raise if availability changed
        bool wasAvailable = previousSession != null;
        bool isNowAvailable = _mediaControlSession != null;
        // Fires only when the state flips between no session and some session; replacing one TIDAL
        // session with another raises nothing.
        if (wasAvailable != isNowAvailable)
        {
            SessionAvailabilityChanged?.Invoke(this, new TidalSessionAvailabilityChangedEventArgs(isNowAvailable));
        }
    }

    private async void OnMediaPropertiesChanged(Windows.Media.Control.GlobalSystemMediaTransportControlsSession sender, Windows.Media.Control.MediaPropertiesChangedEventArgs args)
    {
        // trackInfo is null if the session has gone or the property query failed, and listeners
        // receive that null as it is.
        var trackInfo = await GetCurrentTrack();
        CurrentTrackChanged?.Invoke(this, trackInfo);
    }

    #endregion

    #region ITidalDesktopApplicationService Implementation

    #region Application Discovery and Lifecycle

    public bool IsTidalDesktopInstalled
    {
        get
        {
            // A per-user install at LocalApplicationData\TIDAL\TIDAL.exe is checked before the
            // registry scan.
            var exePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                TidalProcessName,
                "TIDAL.exe");
            if (File.Exists(exePath))
                return true;

            // Check both CurrentUser and LocalMachine registry hives
            try
            {
                // One try block covers both hives, so an exception while scanning CurrentUser also
                // skips the LocalMachine scan and the property returns false.
                using var currentUserKey = Registry.CurrentUser.OpenSubKey(TidalRegistryPath);
                if (currentUserKey != null)
                {
                    foreach (var subKeyName in currentUserKey.GetSubKeyNames())
                    {
                        using var subKey = currentUserKey.OpenSubKey(subKeyName);
                        var displayName = subKey?.GetValue("DisplayName") as string;
                        // Any uninstall entry whose DisplayName contains TIDAL in any case counts;
                        // entries without a string DisplayName are skipped.
                        if (displayName?.Contains(TidalProcessName, StringComparison.OrdinalIgnoreCase) == true)
                            return true;
                    }
                }

                using var localMachineKey = Registry.LocalMachine.OpenSubKey(TidalRegistryPath);
                if (localMachineKey != null)
                {
                    foreach (var subKeyName in localMachineKey.GetSubKeyNames())
                    {
                        using var subKey = localMachineKey.OpenSubKey(subKeyName);
                        var displayName = subKey?.GetValue("DisplayName") as string;
                        if (displayName?.Contains(TidalProcessName, StringComparison.OrdinalIgnoreCase) == true)
                            return true;
                    }
                }
            }
            catch (Exception)
            {
                // Registry access may fail, ignore
            }

            return false;
        }
    }

    public bool IsTidalDesktopRunning
    {
        get
        {
            try
            {
                // The name is matched without the .exe extension, and a single instance is enough.
                var processes = Process.GetProcessesByName(TidalProcessName);
                return processes.Length > 0;
            }
            catch (Exception)
            {
                // Process enumeration may fail
            }

            return false;
        }
    }

    public Task StartTidal()
    {
        // Try to launch from known installation path
        var exePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            TidalProcessName,
            "TIDAL.exe");

        // Only the LocalApplicationData path is tried, so an install found only through the
        // registry is not launched, and a missing file returns without any signal.
        if (File.Exists(exePath))
        {
            // Any exception from Process.Start reaches the caller directly, because this method is
            // not async.
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
        }

        return Task.CompletedTask;
    }

    #endregion

    #region Transport Controls

    public async Task SendPlayCommand()
    {
        if (_mediaControlSession != null)
        {
            // The result, whether TIDAL accepted the command or a false default after a failure,
            // is discarded here and in the other transport methods.
            await _mediaControlSession.TryPlayAsync()
                .AsTask()
                .WithErrorHandling(_logger, ExtendedLoggingEnabled);
        }
    }

    public async Task SendPauseCommand()
    {
        if (_mediaControlSession != null)
        {
            await _mediaControlSession.TryPauseAsync()
                .AsTask()
                .WithErrorHandling(_logger, ExtendedLoggingEnabled);
        }
    }

    public async Task SendStopCommand()
    {
        if (_mediaControlSession != null)
        {
            await _mediaControlSession.TryStopAsync()
                .AsTask()
                .WithErrorHandling(_logger, ExtendedLoggingEnabled);
        }
    }

    public async Task SendNextTrackCommand()
    {
        if (_mediaControlSession != null)
        {
            await _mediaControlSession.TrySkipNextAsync()
                .AsTask()
                .WithErrorHandling(_logger, ExtendedLoggingEnabled);
        }
    }

    public async Task SendPreviousTrackCommand()
    {
        if (_mediaControlSession != null)
        {
            await _mediaControlSession.TrySkipPreviousAsync()
                .AsTask()
                .WithErrorHandling(_logger, ExtendedLoggingEnabled);
        }
    }

    #endregion

    #region Track Information

    public async Task<CurrentTrackInfo?> GetCurrentTrack()
    {
        if (_mediaControlSession == null)
            return null;

        var mediaProperties = await _mediaControlSession.TryGetMediaPropertiesAsync()
            .AsTask()
            .WithErrorHandling(_logger, ExtendedLoggingEnabled);

        if (mediaProperties == null)
            return null;

        byte[]? albumArtData = null;
        if (mediaProperties.Thumbnail != null)
        {
            // Art is read only when the session supplies a thumbnail; otherwise AlbumArtData stays
            // null.
            albumArtData = await ReadAlbumArtAsync(mediaProperties.Thumbnail);
        }

        // isPlaying is always true and isLiked always false here, whatever the session
        // reports; IsPlaying gives the actual state.
        return new CurrentTrackInfo(
            trackName: mediaProperties.Title,
            artists: mediaProperties.Artist,
            isLiked: false,
            isPlaying: true)
        {
            AlbumArtData = albumArtData,
            Source = TidalProcessName,
            SourceTransport = AudioSourceTransport.Network
        };
    }

    private async Task<byte[]?> ReadAlbumArtAsync(Windows.Storage.Streams.IRandomAccessStreamReference thumbnail)
    {
        try
        {
            using var stream = await thumbnail.OpenReadAsync()
                .AsTask()
                .WithErrorHandling(_logger, ExtendedLoggingEnabled);

            if (stream == null)
                return null;

            using var memoryStream = new MemoryStream();
            // The buffer is sized to the whole stream so that one ReadAsync call can fetch the
            // image; for example, a 48,000-byte thumbnail gets a 48,000-byte buffer and a request
            // for all of it.
            var buffer = new byte[stream.Size];
            var bytesRead = await stream.ReadAsync(buffer.AsBuffer(), (uint)buffer.Length, Windows.Storage.Streams.InputStreamOptions.None)
                .AsTask()
                .WithErrorHandling(_logger, ExtendedLoggingEnabled);

            // bytesRead is the buffer that ReadAsync returns, or null if the read failed; ToArray
            // copies its Length bytes.
            return bytesRead?.ToArray();
        }
        catch (Exception ex)
        {
            if (ExtendedLoggingEnabled)
            {
                _logger.LogWarning(ex, "Tidal: failed to read album art.");
            }
            return null;
        }
    }

    #endregion

    #region Playback State

    public Task<bool?> IsPlaying()
    {
        // Playback info is read synchronously from the cached session, so the returned Task is
        // already complete; null means there is no session.
        var playbackInfo = _mediaControlSession?.GetPlaybackInfo();
        if (playbackInfo == null)
            return Task.FromResult<bool?>(null);

        // Paused, stopped and every other status all count as false.
        return Task.FromResult<bool?>(playbackInfo.PlaybackStatus == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing);
    }

    public Task<int?> GetPositionInSeconds()
    {
        var timelineProperties = _mediaControlSession?.GetTimelineProperties();
        if (timelineProperties == null)
            return Task.FromResult<int?>(null);

        // The cast truncates toward zero; for example, 93.8 seconds is reported as 93.
        return Task.FromResult<int?>((int)timelineProperties.Position.TotalSeconds);
    }

    public async Task SeekTo(int positionInSeconds)
    {
        if (_mediaControlSession != null)
        {
            // The session API takes TimeSpan ticks of 100 ns each; for example, 90 seconds becomes
            // 900,000,000 ticks.
            var positionTicks = TimeSpan.FromSeconds(positionInSeconds).Ticks;
            await _mediaControlSession.TryChangePlaybackPositionAsync(positionTicks)
                .AsTask()
                .WithErrorHandling(_logger, ExtendedLoggingEnabled);
        }
    }

    #endregion

    #endregion
}
