/*
 * Notification for a change of active component of one type. It carries the previous component's
 * id and the new component object, and either one may be null.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Notifications;

public sealed class ActiveComponentChangedNotification(
    AudioComponentType componentType,
    string? previousComponentId,
    IAudioComponent? newComponent) : INotification
{
    public AudioComponentType ComponentType { get; } = componentType;

    public string? PreviousComponentId { get; } = previousComponentId;

    public IAudioComponent? NewComponent { get; } = newComponent;
}
