/*
 * Holds the current user's entitlement array. The array is rebuilt from the current license and
 * the registered plugins whenever the license changes or a plugin is added or removed. The license
 * provider is resolved lazily from the service provider on first use. Each rebuild lets the
 * license type fill a fresh list, stores it as an array, and then notifies listeners with the
 * license type when a license exists. Queries only read the last built array.
 */
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Entitlement.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.LicenseManagement;
using ValsaNia.Features.LicenseManagement.Notifications;
using ValsaNia.Features.LicenseManagement.Services;

namespace ValsaNia.Features.Entitlement.Services;

using Microsoft.Extensions.DependencyInjection;

internal class InternalEntitlementService : IInternalEntitlementService, IEntitlementService, INotificationListner<LicenseUpdatedNotification>
{
    private Lazy<ICurrentLicenseProvider> _licenseManagementService;
    private readonly INotificationService _notificationService;
    private ValsaNia.Contracts.Features.Entitlement.Entitlement[]? _entitlements = null;
    private bool _hasEvaluationEntitlements;
    private readonly List<IPlugin> _pluginEntitlementProviders = [];

    public InternalEntitlementService(INotificationService notificationService, IServiceProvider serviceProvider)
    {
        _notificationService = notificationService;
        // The provider lookup is deferred until entitlements are first read or rebuilt.
        _licenseManagementService = new Lazy<ICurrentLicenseProvider>(() => serviceProvider.GetRequiredService<ICurrentLicenseProvider>());

        notificationService.RegisterListener(this);
    }

    public ValsaNia.Contracts.Features.Entitlement.Entitlement[] GetEntitlementsOfCurrentUser()
    {
        // Before the first rebuild the field is null, and queries get an empty array.
        var entitlements = _entitlements;

        // Beta-evaluation entitlements are withheld as soon as the provider reports no license,
        // even before the next rebuild.
        if (_hasEvaluationEntitlements && _licenseManagementService.Value.GetCurrentLicense() is null)
            return [];

        return entitlements ?? [];
    }

    public bool HasEntitlement<T>()
    {
        return GetEntitlementsOfCurrentUser().OfType<T>().Any();
    }

    public T GetEntitlement<T>()
    {
        // Single throws when the entitlement is absent or appears more than once, so check
        // HasEntitlement first when it may be missing.
        return GetEntitlementsOfCurrentUser().OfType<T>().Single();
    }

    public async Task HandleNotification(LicenseUpdatedNotification notification)
    {
        await RebuildEntitlementsListForCurrentUser();
    }

    public async Task AddPluginEntitlements(IPlugin plugin)
    {
        _pluginEntitlementProviders.Add(plugin);
        await RebuildEntitlementsListForCurrentUser();
    }

    public async Task RemovePluginEntitlements(IPlugin plugin)
    {
        _pluginEntitlementProviders.Remove(plugin);
        await RebuildEntitlementsListForCurrentUser();
    }

    public async Task RebuildEntitlementsListForCurrentUser()
    {
        var entitlements = new List<ValsaNia.Contracts.Features.Entitlement.Entitlement>();
        var license = _licenseManagementService.Value.GetCurrentLicense();
        _hasEvaluationEntitlements = license?.Source == LicenseSource.BetaEvaluation;
        if (license is null)
            _entitlements = [];
        else
            license.LicenseType.ProvideEntitlements(entitlements, _pluginEntitlementProviders.ToArray());

        _entitlements = entitlements.ToArray();
        // No change notification is sent when there is no license.
        if (license is not null)
            await _notificationService.Notify(new EntitlementsChangedNotification(license.LicenseType.Type));
    }
}
