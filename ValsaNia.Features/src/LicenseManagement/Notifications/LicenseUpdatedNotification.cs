using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Features.LicenseManagement.Notifications
{
    /// <summary> License has refreshed. </summary>
    /// <param name="currentLicense"> The current license. </param>
    internal class LicenseUpdatedNotification(License currentLicense) : INotification
    {
        /// <summary> The current license. </summary>
        public License CurrentLicense { get; } = currentLicense;
    }
}
