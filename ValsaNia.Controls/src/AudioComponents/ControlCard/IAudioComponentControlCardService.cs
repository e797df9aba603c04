/*
 * Declares a service that keeps card control entries per audio component: entries are added,
 * removed by component id and control key, fetched per component, or listed together.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Controls.AudioComponents.ControlCard
{
    public interface IAudioComponentControlCardService
    {
        void AddControlToCard(AudioComponentCardControlEntry entry);
        void RemoveControlFromCard(string componentId, string controlKey);
        AudioComponentCardControlEntry[] GetControlsForComponent(IAudioComponent component, bool forceRecreate, AudioComponentType componentType);
        Dictionary<string, AudioComponentCardControlEntry[]> GetAllRegisteredControls();
    }
}
