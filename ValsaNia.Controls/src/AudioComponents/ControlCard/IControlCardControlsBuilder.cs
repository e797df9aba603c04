/*
 * Builds the array of card control entries for one given audio component.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Controls.AudioComponents.ControlCard
{
    public interface IControlCardControlsBuilder
    {
        AudioComponentCardControlEntry[] CreateControls(IAudioComponent AudioComponent);

    }
}
