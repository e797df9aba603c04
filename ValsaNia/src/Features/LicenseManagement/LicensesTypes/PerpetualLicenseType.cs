/*
 * Defines the perpetual tier, shown as "Advanced Lifetime". It grants the same entitlement values
 * as Advanced but, unlike Advanced, does not require regular online validation.
 */
using Hardcodet.Wpf.TaskbarNotification;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Dialog;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.LicenseManagement.Controls;
using Microsoft.Win32;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

using Entitlement = ValsaNia.Contracts.Features.Entitlement.Entitlement;

internal class PerpetualLicenseType(
    AdvancedLicenseType advancedLicenseType) : PaidLicenseType
{
    public override LicenseTypes Type => LicenseTypes.Perpetual;
    public override string DisplayName => "Advanced Lifetime";
    public override bool RequiresRegularOnlineValidation => false;

    public override void ProvideEntitlements(List<Entitlement> entitlements, IPlugin[] plugins)
    {
        // Through this chain, plugins are asked to compound three times, with Free, Advanced and
        // then Perpetual as the type.
        advancedLicenseType.ProvideEntitlements(entitlements, plugins);

        CompoundPluginEntitlements(entitlements, plugins);
    }
}
