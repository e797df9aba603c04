/*
 * Defines the Free license type, which creates the baseline entitlements that the paid types start
 * from: one favorite device, one preset, four hotkeys off and fixed volume steps. Plugins may then
 * adjust these entries.
 */
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes
{
    /// <summary>
    /// The free license with restrictions in place.
    /// </summary>
    internal class LegacyFreeLicenseType : LicenseType
    {
        public override Contracts.Features.Licensing.LicenseTypes Type => ValsaNia.Contracts.Features.Licensing.LicenseTypes.Free;

        public override string DisplayName => "Legacy Free";

        public override bool RequiresRegularOnlineValidation => false;

        public override void ProvideEntitlements(List<Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins)
        {
            // Entries are added, not updated, so extending types must call this first. Calling it
            // twice on one list adds each entry twice.
            entitlements.AddRange([
                new MaxNofFavoriteDevicesEntitlement(1),
                new MaxNofPresetsEntitlement(1),
                new CommandHotkeyEntitlement("SelectNextInputSource", false),
                new CommandHotkeyEntitlement("SelectPreviousInputSource", false),
                new CommandHotkeyEntitlement("SelectNextAmplifier", false),
                new CommandHotkeyEntitlement("SelectPreviousAmplifier", false),
                new ConfigurableVolumeStepsEntitlement(false)
                ]);

            // Uses this object's own Type, Free, even when a paid type invoked this method.
            CompoundPluginEntitlements(entitlements, plugins);
        }
    }
}
