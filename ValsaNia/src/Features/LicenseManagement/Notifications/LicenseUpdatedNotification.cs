using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Features.LicenseManagement.Notifications;

/// <summary>
/// Represents a notification that is sent when a license update occurs, providing details about the current license
/// state.
/// </summary>
/// <param name="currentLicense">The license information that was updated and should be included in the notification. Cannot be null.</param>
internal class LicenseUpdatedNotification(License currentLicense) : INotification
{
    /// <summary>
    /// Gets the current license associated with the session or operation.
    /// </summary>
    public License CurrentLicense { get; } = currentLicense;
}
