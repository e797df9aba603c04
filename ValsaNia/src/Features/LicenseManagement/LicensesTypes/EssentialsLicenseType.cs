/*
 * Defines the Essentials paid tier, which needs no regular online validation. It keeps the legacy
 * free entitlements except for raising the preset limit from 1 to 3, so favorite devices stay at 1
 * and the hotkeys and configurable volume steps stay off.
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

internal class EssentialsLicenseType(
    LegacyFreeLicenseType legacyFreeLicenseType) : PaidLicenseType
{
    public override LicenseTypes Type => LicenseTypes.Essentials;
    public override string DisplayName => nameof(LicenseTypes.Essentials);
    public override bool RequiresRegularOnlineValidation => false;

    public override void ProvideEntitlements(List<Entitlement> entitlements, IPlugin[] plugins)
    {
        // This must run first, because the preset entitlement it adds is the one looked up and
        // changed below.
        legacyFreeLicenseType.ProvideEntitlements(entitlements, plugins);

        entitlements.GetEntitlement<MaxNofPresetsEntitlement>().Value = 3;

        CompoundPluginEntitlements(entitlements, plugins);
    }
}
