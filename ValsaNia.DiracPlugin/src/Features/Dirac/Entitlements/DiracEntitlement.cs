/*
 * Wraps a single boolean entitlement flag, passed straight to the generic base.
 */
using ValsaNia.Contracts.Features.Entitlement;

namespace ValsaNia.DiracPlugin.Features.Dirac.Entitlements;

internal class DiracEntitlement : Entitlement<bool>
{
    public DiracEntitlement(bool entitled) : base(entitled)
    {
    }
}
