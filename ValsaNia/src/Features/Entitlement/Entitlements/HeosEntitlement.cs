/*
 * Boolean entitlement that gates features implementing the HEOS support interface.
 */
namespace ValsaNia.Features.Entitlement.Entitlements;

using ValsaNia.Contracts.Features.Entitlement;

internal class HeosEntitlement(bool value) : Entitlement<bool>(value)
{
}
