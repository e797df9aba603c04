using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Notifications;

/// <summary>
/// Represents a notification indicating that the audio component controller has selected a new component.
/// </summary>
/// <remarks>Use this notification to react to changes in the selected audio component, such as updating the user
/// interface or configuration. This is typically delivered through the notification system of the audio component
/// controller.</remarks>
public class AudioComponentControllerSelectedComponentChangedNotification(IAudioComponentController sender, string previousAudioComponentId, IAudioComponent? currentAudioComponent) : Contracts.Infrastructure.Notifications.INotification
{
    /// <summary>
    /// Gets the audio component controller that triggered this notification.
    /// </summary>
    public IAudioComponentController Sender { get; } = sender;

    /// <summary>
    /// Gets the id of the audio component that was attached to the controller before the notification was emitted,
    /// or <see langword="null"/> if no component had been attached.
    /// </summary>
    public string PreviousAudioComponentId { get; } = previousAudioComponentId;

    /// <summary>
    /// Gets the audio component attached to the controller after the notification was emitted,
    /// or <see langword="null"/> if no component is currently attached.
    /// </summary>
    public IAudioComponent? CurrentAudioComponent { get; } = currentAudioComponent;
}
