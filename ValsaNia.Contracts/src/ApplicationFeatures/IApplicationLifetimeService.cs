namespace ValsaNia.Contracts.Features.ApplicationFeatures;

/// <summary>
/// Controls the lifetime of the application (shutdown, restart).
/// </summary>
public interface IApplicationLifetimeService
{
    /// <summary>
    /// Signals the application to shut down.
    /// </summary>
    void Shutdown();

    /// <summary>
    /// Signals the application to restart.
    /// </summary>
    void Restart();
}
