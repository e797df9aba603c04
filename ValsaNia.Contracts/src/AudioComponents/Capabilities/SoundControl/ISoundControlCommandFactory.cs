/*
 * Every factory method takes the target component with its AudioComponentType and names the
 * control by a string id.
 */
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

/// <summary>
/// Builds the <see cref="ICommand"/> a caller drives to change a sound control, keyed by component and
/// concern.
/// </summary>
public interface ISoundControlCommandFactory
{
    /// <summary>
    /// Sets a numeric control value; this overload alone has no requireActiveTarget flag.
    /// </summary>
    ICommand CreateSetValueCommand(IAudioComponent component, AudioComponentType componentType,
        string controlId, double value, CancellationToken cancellationToken = default);
    /// <summary>
    /// Selects an option by id; the only overload taking both a cancellation token and
    /// requireActiveTarget.
    /// </summary>
    ICommand CreateSetChoiceCommand(IAudioComponent component, AudioComponentType componentType,
        string controlId, string optionId, CancellationToken cancellationToken = default,
        bool requireActiveTarget = false);
    /// <summary>
    /// Moves a control by an integer number of steps, without a cancellation token.
    /// </summary>
    ICommand CreateAdjustValueCommand(IAudioComponent component, AudioComponentType componentType,
        string controlId, int steps, bool requireActiveTarget = false);
    ICommand CreateToggleCommand(IAudioComponent component, AudioComponentType componentType,
        string controlId, bool requireActiveTarget = false);
}
