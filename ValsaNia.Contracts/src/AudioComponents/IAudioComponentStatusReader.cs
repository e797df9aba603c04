namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// Reads a lightweight status snapshot from a connected component.
/// Used by startup connectors before they hand the component to the registry.
/// </summary>
public interface IAudioComponentStatusReader
{
    /// <summary>
    /// Null when no snapshot could be read.
    /// </summary>
    Task<AudioComponentSnapshot?> ReadStatusAsync(CancellationToken cancellationToken);
}
