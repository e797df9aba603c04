/*
 * Feature that creates control-card entries for one audio component, typed by TControl.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.ControlCards;

public interface IProvideControlCardControls<TControl>: IFeature where TControl : class
{
    AudioComponentCardControlEntry<TControl>[] CreateControlsForAudioComponent(IAudioComponent audioComponent);
}
