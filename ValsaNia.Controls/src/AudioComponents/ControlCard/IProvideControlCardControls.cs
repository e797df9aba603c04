using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Controls.AudioComponents.ControlCard;

/// <summary>
/// Marker interface for features that provide AudioComponent card controls.
/// Implement this interface in your feature class to provide controls for displaying on AudioComponent cards.
/// </summary>
public interface IProvideControlCardControls : IFeature
{
    /// <summary>
    /// Creates AudioComponent card controls for the specified AudioComponent.
    /// </summary>
    /// <param name="audioComponent">The AudioComponent to create controls for</param>
    /// <returns>Array of AudioComponent card control entries</returns>
    AudioComponentCardControlEntry[] CreateControlsForAudioComponent(IAudioComponent audioComponent);
}
