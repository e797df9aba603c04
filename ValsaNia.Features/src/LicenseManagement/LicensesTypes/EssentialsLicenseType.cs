/*
 * Builds the Essentials entitlement set: the legacy free baseline with the preset limit raised
 * from 1 to 3, followed by plugin adjustments for the Essentials type.
 */
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes
{
    /// <summary>
    /// A paid license that extends the legacy free license with more presets.
    /// </summary>
    internal class EssentialsLicenseType(LegacyFreeLicenseType legacyFreeLicenseType) : PaidLicenseType
    {
        public override Contracts.Features.Licensing.LicenseTypes Type => ValsaNia.Contracts.Features.Licensing.LicenseTypes.Essentials;

        public override string DisplayName => "Essentials";

        public override bool RequiresRegularOnlineValidation => false;

        public override void ProvideEntitlements(List<Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins)
        {
            // Adds the baseline entries that the next line modifies, and also runs the plugins
            // once with the Free type.
            legacyFreeLicenseType.ProvideEntitlements(entitlements, plugins);
            entitlements.GetEntitlement<MaxNofPresetsEntitlement>().Value = 3;
            // Runs after the override, so plugins see a preset limit of 3.
            CompoundPluginEntitlements(entitlements, plugins);
        }
    }
}
