namespace ValsaNia.Contracts.Features.AudioComponents.ControlCards;

/// <summary>
/// Interface for control card control view models regardless of transport technology used.
/// </summary>
public interface IControlCardControlViewModel
{
    /// <summary>
    /// Binds the view model to a component; Detach releases it.
    /// </summary>
    Task Attach(IAudioComponent audioComponent);
    Task Detach();
}
