/*
 * Keeps entitlements current: rebuilds them for the current user and adds or removes those tied to
 * a plugin.
 */
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.Features.Entitlement.Services;
internal interface IInternalEntitlementService
{
    Task RebuildEntitlementsListForCurrentUser();
    Task AddPluginEntitlements(IPlugin plugin);
    Task RemovePluginEntitlements(IPlugin plugin);
}
