/*
 * Rebuilds the current user's entitlement list and adds or removes the entitlements of a plugin,
 * asynchronously.
 */
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Infrastructure.Plugins;
using System.Threading.Tasks;

namespace ValsaNia.Features.Entitlement.Services;

internal interface IInternalEntitlementService
{
    Task RebuildEntitlementsListForCurrentUser();
    Task AddPluginEntitlements(IPlugin plugin);
    Task RemovePluginEntitlements(IPlugin plugin);
}
