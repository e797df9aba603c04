/*
 * Boolean entitlement that decides whether the Dirac feature is available.
 */
namespace ValsaNia.Features.Entitlement.Entitlements;

using ValsaNia.Contracts.Features.Entitlement;

internal class DiracEntitlement(bool entitled) : Entitlement<bool>(entitled)
{
}
