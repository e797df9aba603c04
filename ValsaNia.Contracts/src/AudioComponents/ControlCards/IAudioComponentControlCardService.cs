namespace ValsaNia.Contracts.Features.AudioComponents.ControlCards;

/// <summary>
/// Service interface for managing audio component-specific controls that appear on a control card.
/// Controls are implementation-specific and will be cast to concrete types when consumed.
/// </summary>
public interface IAudioComponentControlCardService<TControl> where TControl : class
{
    /// <summary>
    /// Controls are stored per component id and control key.
    /// </summary>
    void AddControlToCard(AudioComponentCardControlEntry<TControl> entry);
    /// <summary>
    /// Removes one control by component id and control key.
    /// </summary>
    void RemoveControlFromCard(string componentId, string controlKey);
    /// <summary>
    /// forceRecreate rebuilds the controls instead of reusing ones already made.
    /// </summary>
    AudioComponentCardControlEntry<TControl>[] GetControlsForComponent(
        IAudioComponent component,
        bool forceRecreate,
        AudioComponentType componentType);
    /// <summary>
    /// All registered controls, keyed by component id.
    /// </summary>
    Dictionary<string, AudioComponentCardControlEntry<TControl>[]> GetAllRegisteredControls();
}
