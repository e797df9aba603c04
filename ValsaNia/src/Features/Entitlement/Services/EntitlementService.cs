/*
 * Builds the current user's entitlements from their license and answers feature-access checks
 * against them. The list is built lazily on first use by letting the license type add its
 * entitlements, and it is empty when there is no license. A license-updated notification replaces
 * the lazy wrapper, so the next read rebuilds the list from the new license.
 */
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.LicenseManagement;
using ValsaNia.Features.LicenseManagement.Notifications;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.DiracPlugin.Features.Dirac;
using ValsaNia.HeosPlugin.Features.HeosSupport;
using ValsaNia.TidalPlugin.Features.Tidal;
using ValsaNia.MicrosoftSurfaceDialPlugin;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Infrastructure.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValsaNia.Features.Entitlement.Services;

/// <summary>
/// Service for retrieving entitlements of the current user. Listens for license updates to refresh the cached entitlements when the license changes.
/// </summary>
internal class EntitlementService : IEntitlementService, INotificationListner<LicenseUpdatedNotification>
{
    private readonly ILicenseManagementService _licenseManagementService;

    private Lazy<Features.Entitlement.Entitlements.Entitlement[]> _entitlements;

    public EntitlementService(ILicenseManagementService licenseManagementService, INotificationService notificationService)
    {
        _licenseManagementService = licenseManagementService;
        _entitlements = new Lazy<Features.Entitlement.Entitlements.Entitlement[]>(BuildEntitlementsListForCurrentUser);
        // Subscribes to license-updated notifications so the cached list is invalidated when the
        // license changes.
        notificationService.RegisterListener(this, false);
    }

    public Features.Entitlement.Entitlements.Entitlement[] GetEntitlementsOfCurrentUser()
    {
        return _entitlements.Value;
    }

    public bool HasEntitlement<T>()
    {
        return _entitlements.Value.OfType<T>().Any();
    }

    /// <summary>
    /// Single throws when there are no entries, or several entries, of type T. Callers therefore
    /// check HasEntitlement first, as IsEntitledTo does.
    /// </summary>
    public T GetEntitlement<T>()
    {
        return _entitlements.Value.OfType<T>().Single();
    }

    public bool IsEntitledTo(IFeature feature)
    {
        switch (feature)
        {
            case TidalFeature:
                // A missing entitlement and one whose value is false both deny access. The &&
                // keeps GetEntitlement from running, and throwing, when none exists.
                return HasEntitlement<TidalEntitlement>() && GetEntitlement<TidalEntitlement>().Value;
            case MicrosoftSurfaceDialFeature:
                return HasEntitlement<MicrosoftSurfaceDialEntitlement>() && GetEntitlement<MicrosoftSurfaceDialEntitlement>().Value;
            case IHeosSupport:
                return HasEntitlement<HeosEntitlement>() && GetEntitlement<HeosEntitlement>().Value;
            case DiracFeature:
                return HasEntitlement<DiracEntitlement>() && GetEntitlement<DiracEntitlement>().Value;
            default:
                // Features without a matching case, including null, are always allowed.
                return true;
        }
    }

    private Features.Entitlement.Entitlements.Entitlement[] BuildEntitlementsListForCurrentUser()
    {
        var entitlements = new List<Features.Entitlement.Entitlements.Entitlement>();
        var license = _licenseManagementService.GetCurrentLicense();
        if (license != null)
        {
            license.LicenseType.ProvideEntitlements(entitlements);
        }
        return entitlements.ToArray();
    }

    public Task HandleNotification(LicenseUpdatedNotification notification)
    {
        // Only a new Lazy is created here; the rebuild happens on the next read. Callers still
        // holding the old array keep its values.
        _entitlements = new Lazy<Features.Entitlement.Entitlements.Entitlement[]>(BuildEntitlementsListForCurrentUser);
        return Task.CompletedTask;
    }
}
