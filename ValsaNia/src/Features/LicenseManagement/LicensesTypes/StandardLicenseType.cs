/*
 * Produces standard-tier entitlements by letting the free tier fill the list first. It then raises
 * the favorite-device limit to 3, lifts the preset limit to int.MaxValue, and enables the four
 * input and amplifier hotkeys and configurable volume steps. Plugin entitlements are compounded
 * again afterwards, so that pass sees the raised values.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

internal class StandardLicenseType : PaidLicenseType
{
    private readonly FreeLicenseType _freeLicenseType;

    public StandardLicenseType(FreeLicenseType freeLicenseType)
    {
        _freeLicenseType = freeLicenseType;
    }

    public override LicenseTypes Type => LicenseTypes.Standard;
    public override string DisplayName => "Standard";
    public override bool RequiresRegularOnlineValidation => true;

    public override void ProvideEntitlements(List<ValsaNia.Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins)
    {
        // Must run first, because the lookups below change entries the free tier adds; on an empty
        // list there would be nothing to raise. Plugin compounding already runs once inside this
        // call.
        _freeLicenseType.ProvideEntitlements(entitlements, plugins);
        entitlements.GetEntitlement<Entitlement.Entitlements.MaxNofFavoriteDevicesEntitlement>().Value = 3;
        // No preset count held in an int can exceed int.MaxValue.
        entitlements.GetEntitlement<Entitlement.Entitlements.MaxNofPresetsEntitlement>().Value = int.MaxValue;
        entitlements.GetCommandHotkeyEntitlement("SelectNextInputSource").Value = true;
        entitlements.GetCommandHotkeyEntitlement("SelectPreviousInputSource").Value = true;
        entitlements.GetCommandHotkeyEntitlement("SelectNextAmplifier").Value = true;
        entitlements.GetCommandHotkeyEntitlement("SelectPreviousAmplifier").Value = true;
        entitlements.GetEntitlement<Entitlement.Entitlements.ConfigurableVolumeStepsEntitlement>().Value = true;
        CompoundPluginEntitlements(entitlements, plugins);
    }
}
