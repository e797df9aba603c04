/*
 * Lists the current user's entitlements and checks for or fetches one by type parameter.
 */
namespace ValsaNia.Contracts.Features.Entitlement;

public interface IEntitlementService
{
    Entitlement[] GetEntitlementsOfCurrentUser();
    bool HasEntitlement<T>();
    T GetEntitlement<T>();
}
