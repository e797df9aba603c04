/*
 * Shutdown notification carrying the ApplicationShutdownReason and an UpdateStatus callback that
 * accepts a status string.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.ApplicationFeatures.Notifications;

public class ApplicationShutdownNotification(Action<string> updateStatus, ApplicationShutdownReason reason) : INotification
{
    /// <summary>
    /// Defaults the reason to UserExit when only the callback is given.
    /// </summary>
    public ApplicationShutdownNotification(Action<string> updateStatus) : this(updateStatus, ApplicationShutdownReason.UserExit) { }
    public Action<string> UpdateStatus { get; } = updateStatus;
    public ApplicationShutdownReason Reason { get; } = reason;
}
