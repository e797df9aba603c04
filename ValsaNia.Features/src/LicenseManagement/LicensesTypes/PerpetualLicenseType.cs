/*
 * Defines the lifetime license type, which grants exactly the Advanced entitlements, lets plugins
 * adjust them for the Perpetual type and needs no regular online validation.
 */
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes
{
    /// <summary>
    /// A lifetime license that provides all features of the Advanced license.
    /// </summary>
    internal class PerpetualLicenseType(AdvancedLicenseType advancedLicenseType) : PaidLicenseType
    {
        public override Contracts.Features.Licensing.LicenseTypes Type => Contracts.Features.Licensing.LicenseTypes.Perpetual;

        public override string DisplayName => "Advanced Lifetime";

        public override bool RequiresRegularOnlineValidation => false;

        public override void ProvideEntitlements(List<Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins)
        {
            // This call already runs the plugins with the Free and Standard types. The call below
            // runs them again with Perpetual, so changes made for Perpetual are applied last.
            advancedLicenseType.ProvideEntitlements(entitlements, plugins);
            CompoundPluginEntitlements(entitlements, plugins);
        }
    }
}
