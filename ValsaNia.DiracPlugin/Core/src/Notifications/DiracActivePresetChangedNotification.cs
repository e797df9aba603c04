using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.DiracPlugin.Features.Dirac.Notifications;

/// <summary>
/// Notification that the active Dirac preset has changed on a Dirac-capable AudioComponent.
/// </summary>
/// <param name="audioComponentId">The ID of the AudioComponent whose Dirac state changed.</param>
/// <param name="activePreset">The new active Dirac preset.</param>
public class DiracActivePresetChangedNotification(string audioComponentId, DiracPreset activePreset) : INotification
{
    /// <summary>
    /// ID of the AudioComponent whose active Dirac preset changed.
    /// </summary>
    public string AudioComponentId { get; } = audioComponentId;

    /// <summary>
    /// The newly active Dirac preset.
    /// </summary>
    public DiracPreset ActivePreset { get; } = activePreset;
}
