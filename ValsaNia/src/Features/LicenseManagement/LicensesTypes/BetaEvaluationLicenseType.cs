/*
 * Defines the Beta evaluation license, which derives from LicenseType rather than PaidLicenseType
 * and requires regular online validation. It grants the Premium entitlements plus whatever plugins
 * add for Beta.
 */
using Hardcodet.Wpf.TaskbarNotification;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Dialog;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.LicenseManagement.Controls;
using ValsaNia.Features.LicenseManagement.Services;
using Microsoft.Win32;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

using Entitlement = ValsaNia.Contracts.Features.Entitlement.Entitlement;

internal class BetaEvaluationLicenseType(PremiumLicenseType premiumLicenseType) : LicenseType
{
    public override LicenseTypes Type => LicenseTypes.Beta;
    public override string DisplayName => "Beta Evaluation";
    public override bool RequiresRegularOnlineValidation => true;

    public override void ProvideEntitlements(List<Entitlement> entitlements, IPlugin[] plugins)
    {
        // Through the chain Premium, Advanced and legacy free, each plugin is asked to compound
        // entitlements four times, in the order Free, Advanced, Premium, Beta.
        premiumLicenseType.ProvideEntitlements(entitlements, plugins);

        CompoundPluginEntitlements(entitlements, plugins);
    }
}
