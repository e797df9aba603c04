/*
 * Notification that carries a component's id and its input source ids before and after a selection
 * change; either source id may be null.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;

public class InputSelectionChangedNotification(
    string audioComponentId,
    string? oldInputSourceId,
    string? newInputSourceId) : INotification
{
    public string AudioComponentId { get; } = audioComponentId;

    public string? OldInputSourceId { get; } = oldInputSourceId;

    public string? NewInputSourceId { get; } = newInputSourceId;
}
