using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.Entitlement.Services;

internal interface IEntitlementService
{
    /// <summary>
    /// Retrieves the entitlements of the current user based on their license.
    /// </summary>
    Features.Entitlement.Entitlements.Entitlement[] GetEntitlementsOfCurrentUser();

    /// <summary>
    /// True when at least one entitlement of type T exists.
    /// </summary>
    bool HasEntitlement<T>();
    /// <summary>
    /// Expects exactly one entitlement of type T.
    /// </summary>
    T GetEntitlement<T>();

    /// <summary>
    /// Features with no entitlement mapping are treated as entitled.
    /// </summary>
    bool IsEntitledTo(IFeature feature);
}
