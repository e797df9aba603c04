/*
 * Builds the entitlement set for the free tier. A fixed list of baseline limits, disabled hotkeys
 * and disabled volume steps is appended to the caller's list. The result is then handed with the
 * plugins to CompoundPluginEntitlements. The standard tier reuses this list as its starting point
 * and raises values on it.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

internal class FreeLicenseType : LicenseType
{
    public FreeLicenseType() { }

    public override LicenseTypes Type => LicenseTypes.Free;
    public override string DisplayName => "Free";
    public override bool RequiresRegularOnlineValidation => false;

    public override void ProvideEntitlements(List<ValsaNia.Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins)
    {
        // Appends rather than replaces, so entries already in the caller's list stay and these
        // follow them.
        entitlements.AddRange(
        [
            new Entitlement.Entitlements.MaxNofFavoriteDevicesEntitlement(1),
            new Entitlement.Entitlements.MaxNofPresetsEntitlement(1),
            new CommandHotkeyEntitlement("SelectNextInputSource", false),
            new CommandHotkeyEntitlement("SelectPreviousInputSource", false),
            new CommandHotkeyEntitlement("SelectNextAmplifier", false),
            new CommandHotkeyEntitlement("SelectPreviousAmplifier", false),
            new Entitlement.Entitlements.ConfigurableVolumeStepsEntitlement(false),
        ]);
        CompoundPluginEntitlements(entitlements, plugins);
    }
}
