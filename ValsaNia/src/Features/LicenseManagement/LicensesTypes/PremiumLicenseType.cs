/*
 * Defines the Premium tier, which requires regular online validation. It takes the Advanced
 * entitlements and then lifts the favorite device limit from 3 to int.MaxValue.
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

internal class PremiumLicenseType(
    AdvancedLicenseType advancedLicenseType) : PaidLicenseType
{
    public override LicenseTypes Type => LicenseTypes.Premium;
    public override string DisplayName => "Premium";
    public override bool RequiresRegularOnlineValidation => true;

    public override void ProvideEntitlements(List<Entitlement> entitlements, IPlugin[] plugins)
    {
        // Advanced must run first, because it adds the free baseline and sets every value this
        // tier keeps. After it, only the favorite device limit needs changing.
        advancedLicenseType.ProvideEntitlements(entitlements, plugins);

        entitlements.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value = int.MaxValue;

        CompoundPluginEntitlements(entitlements, plugins);
    }
}
