/*
 * Boolean entitlement that gates the Microsoft Surface Dial feature.
 */
namespace ValsaNia.Features.Entitlement.Entitlements;

using ValsaNia.Contracts.Features.Entitlement;

internal class MicrosoftSurfaceDialEntitlement(bool value) : Entitlement<bool>(value) { }
