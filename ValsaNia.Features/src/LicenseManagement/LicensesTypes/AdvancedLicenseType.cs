/*
 * Builds the entitlement set for the Standard license type. It first lets the legacy free type add
 * its baseline entries, then raises the limits and switches on the hotkeys and configurable volume
 * steps, and finally lets each plugin adjust the result.
 */
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes
{
    /// <summary>
    /// A paid license that extends the legacy free license with the advanced features.
    /// </summary>
    internal class AdvancedLicenseType(LegacyFreeLicenseType legacyFreeLicenseType) : PaidLicenseType
    {
        public override Contracts.Features.Licensing.LicenseTypes Type => ValsaNia.Contracts.Features.Licensing.LicenseTypes.Standard;

        public override string DisplayName => "Advanced";

        public override bool RequiresRegularOnlineValidation => true;

        public override void ProvideEntitlements(List<Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins)
        {
            // This must run first, because the lookups below change entries that this call adds to
            // the list. It also runs the plugins once with the Free type.
            legacyFreeLicenseType.ProvideEntitlements(entitlements, plugins);
            entitlements.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value = 3;
            // Int32.MaxValue leaves the preset count effectively unbounded.
            entitlements.GetEntitlement<MaxNofPresetsEntitlement>().Value = Int32.MaxValue;
            entitlements.GetCommandHotkeyEntitlement("SelectNextInputSource").Value = true; ;
            entitlements.GetCommandHotkeyEntitlement("SelectPreviousInputSource").Value = true;
            entitlements.GetCommandHotkeyEntitlement("SelectNextAmplifier").Value = true;
            entitlements.GetCommandHotkeyEntitlement("SelectPreviousAmplifier").Value = true;
            entitlements.GetEntitlement<ConfigurableVolumeStepsEntitlement>().Value = true;
            // Running the plugins after the overrides lets them see and adjust the final values,
            // this time with the Standard type.
            CompoundPluginEntitlements(entitlements, plugins);
        }
    }
}
