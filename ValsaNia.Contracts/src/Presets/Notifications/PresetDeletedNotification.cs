/*
 * Notification carrying the id of a preset that was deleted.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.Presets.Notifications;

public class PresetDeletedNotification(string presetId) : INotification
{
    public string PresetId { get; } = presetId;
}
