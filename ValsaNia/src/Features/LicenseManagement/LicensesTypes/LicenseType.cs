/*
 * Abstract base for every license tier. Each tier reports its enum value, its display name and
 * whether it needs regular online validation, and fills a shared entitlement list.
 */
using ValsaNia.Contracts.Web;
using Hardcodet.Wpf.TaskbarNotification;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Dialog;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using Microsoft.Win32;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

using Entitlement = ValsaNia.Contracts.Features.Entitlement.Entitlement;

public abstract class LicenseType
{
    public abstract LicenseTypes Type { get; }
    public abstract string DisplayName{ get; }
    public abstract bool RequiresRegularOnlineValidation { get; }

    public abstract void ProvideEntitlements(List<Entitlement> entitlements, IPlugin[] plugins);

    /// <summary>
    /// Passes this instance's Type to each plugin in array order so that the plugin can adjust the
    /// list. An empty array changes nothing.
    /// </summary>
    protected void CompoundPluginEntitlements(List<Entitlement> entitlements, IPlugin[] plugins)
    {
        foreach (var plugin in plugins)
        {
            plugin.CompoundEntitlements(Type, entitlements);
        }
    }
}
