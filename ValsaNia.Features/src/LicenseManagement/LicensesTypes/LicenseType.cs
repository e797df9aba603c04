using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes
{
    /// <summary>
    /// Represents a license type.
    /// </summary>
    public abstract class LicenseType
    {
        public abstract Contracts.Features.Licensing.LicenseTypes Type { get; }

        public abstract string DisplayName { get; }

        /// <summary>
        /// Gets a value indiating whether the validity of the license type must be
        /// re-validated with the server from time to time (regularly).
        /// </summary>
        public abstract bool RequiresRegularOnlineValidation { get; }

        public abstract void ProvideEntitlements(List<Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins);

        /// <summary>
        /// Plugins are called in array order, each receiving this tier's Type, and may change or
        /// add entries in the shared list.
        /// </summary>
        protected void CompoundPluginEntitlements(List<Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins)
        {
            foreach (var plugin in plugins)
            {
                // When one tier delegates to another, plugins run once per tier in the chain, each
                // time with that tier's own Type.
                plugin.CompoundEntitlements(Type, entitlements);
            }
        }
    }
}
