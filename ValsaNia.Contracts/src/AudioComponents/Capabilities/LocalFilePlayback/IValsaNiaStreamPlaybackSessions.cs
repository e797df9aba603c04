namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

/// <summary>
/// Adds session control to the registry; every call after BeginSession uses the same session id.
/// </summary>
public interface IValsaNiaStreamPlaybackSessions : IValsaNiaStreamPlaybackRegistry
{
    /// <summary>
    /// Starts a session for one component with its track list and playlist address.
    /// </summary>
    void BeginSession(Guid sessionId, string audioComponentId, IReadOnlyList<ValsaNiaStreamTrackRegistration> tracks, Uri playlistUri);
    void CancelSession(Guid sessionId);
    /// <summary>
    /// startTrackIndex is the zero-based track the playlist starts from.
    /// </summary>
    void ReportPlaylistRequested(Guid sessionId, int startTrackIndex = 0);
    /// <summary>
    /// Reports the file path of the track the device asked for.
    /// </summary>
    void ReportTrackRequested(Guid sessionId, string filePath);
    /// <summary>
    /// A session's stream is served only while a lease for it is held; null refuses the request.
    /// Registries that know their sessions refuse one that was cancelled or replaced.
    /// </summary>
    LocalFileStreamLease? AcquireLease(Guid sessionId) => new();
}
