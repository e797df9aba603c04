/*
 * Boolean entitlement that gates access to the Tidal feature.
 */
namespace ValsaNia.Features.Entitlement.Entitlements;

using ValsaNia.Contracts.Features.Entitlement;

internal class TidalEntitlement(bool value) : Entitlement<bool>(value)
{
}
