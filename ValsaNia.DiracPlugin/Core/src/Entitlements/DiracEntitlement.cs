/*
 * Entitlement that carries a single boolean saying whether access is granted.
 */
using ValsaNia.Contracts.Features.Entitlement;

namespace ValsaNia.DiracPlugin.Features.Dirac.Entitlements;

class DiracEntitlement(bool entitled) : Entitlement<bool>(entitled) { }
