using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.ControlCard;

namespace ValsaNia.Features.AudioComponents.Notifications;

/// <summary>
/// Notification published by an audio component to request that the control card updates the contained controls
/// of the described source
/// </summary>
internal class AudioControlCardControlsChangedNotification(string componentId, AudioComponentCardControlEntry[] newEntries, string[] removedControlKeys) : INotification
{
    /// <summary>
    /// The id of the source whose control set is changing.
    /// </summary>
    public string ComponentId { get; } = componentId;

    /// <summary>
    /// Gets the controls that should be added or updated in the control card. Empty when nothing is being added.
    /// </summary>
    public AudioComponentCardControlEntry[] NewEntries = newEntries;

    /// <summary>
    /// Control-keys of all existing controls that should be removed from the control card. Empty when nothing is being removed.
    /// </summary>
    public string[] RemovedControlKeys = removedControlKeys;
}
