/*
 * A notification carrying an audio component's id and the Dirac preset that became active on it,
 * with both values fixed at construction.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.DiracPlugin.Features.Dirac.Notifications
{
    public class DiracActivePresetChangedNotification : INotification
    {
        public DiracActivePresetChangedNotification(string audioComponentId, DiracPreset activePreset)
        {
            AudioComponentId = audioComponentId;
            ActivePreset = activePreset;
        }

        public string AudioComponentId { get; }

        public DiracPreset ActivePreset { get; }
    }
}
