using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Controls.AudioComponents.MultiComponent;

/// <summary>
/// Marker interface for features that provide multi-component panel controls.
/// Implement this interface in your feature class to provide controls for the multi-component panel.
/// It is the Contracts' provider closed over UserControl, the type System Overview's selection panel asks the features for.
/// </summary>
public interface IProvideMultiComponentPanelControls : IFeature,
    Contracts.Features.AudioComponents.MultiComponent.IProvideMultiComponentPanelControls<System.Windows.Controls.UserControl>
{
    /// <summary>
    /// Creates multi-component panel controls for the specified audio components.
    /// </summary>
    /// <param name="audioComponents">List of audio components to provide controls for</param>
    /// <returns>Array of multi-component panel control entries</returns>
    MultiComponentPanelControlEntry[] CreateControlsForComponents(IReadOnlyList<IAudioComponent> audioComponents);
}
