using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.Entitlement.Notifications;

/// <summary>
/// Notification that entitlements have changed for a specific license type.
/// </summary>
/// <param name="licenseType">The license type whose entitlements have changed.</param>
public class EntitlementsChangedNotification(LicenseTypes licenseType) : INotification
{
    /// <summary>
    /// Gets the license type.
    /// </summary>
    public LicenseTypes LicenseType { get; } = licenseType;
}
