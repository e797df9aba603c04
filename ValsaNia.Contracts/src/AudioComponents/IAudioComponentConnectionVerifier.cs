namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// Lightweight connection check used by channel managers without requiring a
/// full music player capability contract.
/// </summary>
public interface IAudioComponentConnectionVerifier
{
    /// <summary>
    /// Checks that the registered component can be reached, without building its full capability
    /// set.
    /// </summary>
    Task VerifyAsync(AudioComponentRegistration registration, CancellationToken cancellationToken);
}
