/*
 * Boolean entitlement; the dial feature is entitled only when it holds true.
 */
using ValsaNia.Contracts.Features.Entitlement;

namespace ValsaNia.MicrosoftSurfaceDialPlugin;

internal class MicrosoftSurfaceDialEntitlement : Entitlement<bool>
{
    public MicrosoftSurfaceDialEntitlement(bool value) : base(value) { }
}
