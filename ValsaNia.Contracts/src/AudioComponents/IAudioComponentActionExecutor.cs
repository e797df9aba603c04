namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// Executes a capability-based action against a specific component instance,
/// independent of which component is currently active in the application.
/// </summary>
public interface IAudioComponentActionExecutor
{
    /// <summary>
    /// The action receives the component's capability of the given type, so callers need not fetch
    /// the component themselves.
    /// </summary>
    Task ExecuteAsync<TCapability>(string componentId, Func<TCapability, CancellationToken, Task> action,
        CancellationToken cancellationToken) where TCapability : class, ICapability;
}
