namespace ValsaNia.Features.Entitlement.Entitlements;

/// <summary>
/// Surface Dial access; IsEntitledTo grants it only when Value is true.
/// </summary>
internal class MicrosoftSurfaceDialEntitlement(bool value) : Entitlement<bool>(value) { }
