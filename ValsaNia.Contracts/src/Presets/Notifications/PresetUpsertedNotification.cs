/*
 * Notification carrying the whole preset that was created or updated.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.Presets.Notifications;

public class PresetUpsertedNotification(Preset preset) : INotification
{
    public Preset Preset { get; } = preset;
}
