/*
 * Defines the legacy free license, reported as LicenseTypes.Free, which needs no online
 * validation. Every paid tier and the beta license build on it, directly or through another tier.
 */
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Dialog;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.LicenseManagement.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

using Entitlement = ValsaNia.Contracts.Features.Entitlement.Entitlement;

internal class LegacyFreeLicenseType : LicenseType
{
    public override LicenseTypes Type => LicenseTypes.Free;
    public override string DisplayName => "Legacy Free";
    public override bool RequiresRegularOnlineValidation => false;

    public override void ProvideEntitlements(List<Entitlement> entitlements, IPlugin[] plugins)
    {
        // Appends the seven baseline entitlements to the caller's list: one favorite device, one
        // preset, the four input-source and amplifier hotkeys off, and configurable volume steps
        // off. Higher tiers look these up and overwrite their values, so each of them runs this
        // method before making its own changes.
        entitlements.AddRange([
            new MaxNofFavoriteDevicesEntitlement(1), 
            new MaxNofPresetsEntitlement(1),
            
            new CommandHotkeyEntitlement("SelectNextInputSource", false), 
            new CommandHotkeyEntitlement("SelectPreviousInputSource", false),
            
            new CommandHotkeyEntitlement("SelectNextAmplifier", false), 
            new CommandHotkeyEntitlement("SelectPreviousAmplifier", false), 
            
            new ConfigurableVolumeStepsEntitlement(false)]);

        CompoundPluginEntitlements(entitlements, plugins);
    }
}
