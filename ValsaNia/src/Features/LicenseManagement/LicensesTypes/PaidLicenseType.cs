/*
 * Empty abstract base that marks the paid tiers Essentials, Advanced, Premium and Perpetual; the
 * legacy free and beta types bypass it.
 */
using Hardcodet.Wpf.TaskbarNotification;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Dialog;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Entitlement.Entitlements;
using Microsoft.Win32;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

internal abstract class PaidLicenseType : LicenseType
{
}
