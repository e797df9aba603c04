/*
 * Premium license that starts from the Advanced license's entitlements and lifts the favorite
 * device limit.
 */
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Infrastructure.Plugins;
using System.Collections.Generic;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

internal class PremiumLicenseType : PaidLicenseType
{
    private AdvancedLicenseType _advancedLicenseType;
    public PremiumLicenseType(AdvancedLicenseType advancedLicenseType)
    {
        _advancedLicenseType = advancedLicenseType;
    }

    public override LicenseTypes Type => LicenseTypes.Premium;

    public override string DisplayName => "Premium";

    public override bool RequiresRegularOnlineValidation => true;

    public override void ProvideEntitlements(List<Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins)
    {
        // Advanced entitlements are applied first so that the value set on the next line overrides
        // theirs.
        _advancedLicenseType.ProvideEntitlements(entitlements, plugins);

        // int.MaxValue places no practical cap on favorite devices.
        entitlements.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value = int.MaxValue;
        CompoundPluginEntitlements(entitlements, plugins);
    }
}
