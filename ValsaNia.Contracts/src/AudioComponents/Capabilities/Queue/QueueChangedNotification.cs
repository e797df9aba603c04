/*
 * Notification pairing an audio component id with a QueueState snapshot of that component's queue.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;

public class QueueChangedNotification(
    string audioComponentId,
    QueueState queueState) : INotification
{
    public string AudioComponentId { get; } = audioComponentId;

    public QueueState QueueState { get; } = queueState;
}
