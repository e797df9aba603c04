namespace ValsaNia.Contracts.Features.AudioComponents.MultiComponent;

/// <summary>
/// Interface for MCP control view models regardless of transport technology used.
/// </summary>
public interface IMultiComponentPanelControlViewModel
{
    /// <summary>
    /// Binds the view model to a set of components at once; Detach releases them.
    /// </summary>
    Task Attach(IReadOnlyList<IAudioComponent> components);
    Task Detach();
}
