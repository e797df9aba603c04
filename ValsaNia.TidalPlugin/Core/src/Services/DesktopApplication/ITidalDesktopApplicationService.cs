using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;

namespace ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

/// <summary>
/// Service for controlling Tidal playback and reading track information.
/// </summary>
internal interface ITidalDesktopApplicationService
{
    /// <summary>Whether Tidal Desktop is installed on this system.</summary>
    bool IsTidalDesktopInstalled { get; }

    /// <summary>Whether Tidal Desktop is currently running.</summary>
    bool IsTidalDesktopRunning { get; }

    /// <summary>Whether a Tidal session is currently available.</summary>
    bool IsTidalSessionAvailable { get; }

    /// <summary>Raised when the session availability changes.</summary>
    event EventHandler<TidalSessionAvailabilityChangedEventArgs> SessionAvailabilityChanged;
    
    /// <summary>
    /// Raised with the new track information when the current track changes.
    /// </summary>
    event EventHandler<CurrentTrackInfo> CurrentTrackChanged;

    /// <summary>Starts the Tidal Desktop application.</summary>
    Task StartTidal();

    /// <summary>Sends a play command.</summary>
    Task SendPlayCommand();

    /// <summary>Sends a pause command.</summary>
    Task SendPauseCommand();

    /// <summary>Sends a stop command.</summary>
    Task SendStopCommand();

    /// <summary>Sends a next track command.</summary>
    Task SendNextTrackCommand();

    /// <summary>Sends a previous track command.</summary>
    Task SendPreviousTrackCommand();

    /// <summary>Gets whether playback is currently active.</summary>
    Task<bool?> IsPlaying();

    /// <summary>Gets the current playback position in seconds.</summary>
    Task<int?> GetPositionInSeconds();

    /// <summary>Seeks to the specified position in seconds.</summary>
    Task SeekTo(int positionInSeconds);

    /// <summary>Gets information about the currently playing track.</summary>
    Task<CurrentTrackInfo?> GetCurrentTrack();

    /// <summary>Whether the current backend supports track information queries.</summary>
    public bool SupportsTrackInformation => true;
}

/// <summary>Event args when Tidal session availability changes.</summary>
internal class TidalSessionAvailabilityChangedEventArgs(bool isAvailable) : EventArgs
{
    /// <summary>Whether the session is now available.</summary>
    public bool IsAvailable { get; } = isAvailable;
}
