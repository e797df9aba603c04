namespace ValsaNia.Contracts.Features.AudioComponents.MultiComponent;

/// <summary>
/// Provides component-aware MCP controls for a set of connected audio components.
/// </summary>
public interface IProvideMultiComponentPanelControls<TControl> : IFeature where TControl : class
{
    /// <summary>
    /// Builds panel controls that span all the given components.
    /// </summary>
    MultiComponentPanelControlEntry<TControl>[] CreateControlsForComponents(
        IReadOnlyList<IAudioComponent> audioComponents);
}
