namespace ValsaNia.Contracts.Features.AudioComponents.ControlCards;

/// <summary>
/// Builds reusable AudioComponentCardControlEntry instances from a specific IAudioComponent,
/// allowing control registration to be done externally from the component implementation.
/// This is DI friendly as implementations may take any number of other services in their constructors.
/// </summary>
public interface IControlCardControlsBuilder<TControl> where TControl : class
{
    /// <summary>
    /// Builds the card controls for one component; may depend on services given through its
    /// constructor.
    /// </summary>
    AudioComponentCardControlEntry<TControl>[] CreateControls(IAudioComponent audioComponent);
}
