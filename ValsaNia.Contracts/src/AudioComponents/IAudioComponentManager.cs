namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// Hands out live components per registration and tracks who holds each one.
/// </summary>
public interface IAudioComponentManager
{
    /// <summary>
    /// The acquiredBy name records the holder, so the same name should be used when releasing.
    /// </summary>
    Task<IAudioComponent?> AcquireAsync(AudioComponentRegistration registration, string acquiredBy);
    /// <summary>
    /// Without a holder name, the release is not tied to a particular holder.
    /// </summary>
    void Release(string registrationId, string acquiredBy = null);

    /// <summary>
    /// Changes the host of a live network component and (optionally) restarts its transport.
    /// </summary>
    Task<bool> UpdateNetworkAddressAsync(string registrationId, string hostName, bool restartConnection);

    /// <summary>
    /// Null when no component is active.
    /// </summary>
    IAudioComponent[]? ActiveComponents { get; }
    AudioComponentManagerState[] State { get; }
}
