/*
 * Defines the Advanced tier, which requires regular online validation and builds on the legacy
 * free entitlements. It raises favorite devices from 1 to 3 and lifts the preset limit to
 * int.MaxValue. It also turns on the four input-source and amplifier hotkeys and configurable
 * volume steps.
 */
using Hardcodet.Wpf.TaskbarNotification;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Dialog;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.LicenseManagement.Controls;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

using Entitlement = ValsaNia.Contracts.Features.Entitlement.Entitlement;

internal class AdvancedLicenseType(
    LegacyFreeLicenseType legacyFreeLicenseType) : PaidLicenseType
{
    public override LicenseTypes Type => LicenseTypes.Advanced;
    public override string DisplayName => "Advanced";
    public override bool RequiresRegularOnlineValidation => true;

    public override void ProvideEntitlements(List<Entitlement> entitlements, IPlugin[] plugins)
    {
        // The free set runs first so that the entries changed below are already in the list. It
        // also lets plugins compound entitlements for the Free type before this method lets them
        // compound for Advanced.
        legacyFreeLicenseType.ProvideEntitlements(entitlements, plugins);

        entitlements.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value = 3;
        entitlements.GetEntitlement<MaxNofPresetsEntitlement>().Value = int.MaxValue;

        entitlements.GetCommandHotkeyEntitlement("SelectNextInputSource").Value = true;
        entitlements.GetCommandHotkeyEntitlement("SelectPreviousInputSource").Value = true;

        entitlements.GetCommandHotkeyEntitlement("SelectNextAmplifier").Value = true;
        entitlements.GetCommandHotkeyEntitlement("SelectPreviousAmplifier").Value = true; 

        entitlements.GetEntitlement<ConfigurableVolumeStepsEntitlement>().Value = true;

        CompoundPluginEntitlements(entitlements, plugins);
    }
}
