using ValsaNia.Contracts.Features.Entitlement;

namespace ValsaNia.TidalPlugin.Features.Tidal.Entitlement;

/// <summary>
/// Tidal access; the feature and its player are entitled only when Value is true.
/// </summary>
internal class TidalEntitlement(bool value) : Entitlement<bool>(value)
{
}
