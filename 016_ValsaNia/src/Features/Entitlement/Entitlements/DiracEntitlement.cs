namespace ValsaNia.Features.Entitlement.Entitlements;

/// <summary>
/// Dirac feature access; IsEntitledTo grants it only when Value is true.
/// </summary>
internal class DiracEntitlement(bool entitled) : Entitlement<bool>(entitled)
{
}
