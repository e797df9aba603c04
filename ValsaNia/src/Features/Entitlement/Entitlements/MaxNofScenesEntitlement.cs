namespace ValsaNia.Features.Entitlement.Entitlements;

using ValsaNia.Contracts.Features.Entitlement;

/// <summary>
/// This entitlement indicates the maximum number of scenes that the current user is entitled to create and use in the application.
/// </summary>
internal class MaxNofScenesEntitlement(int value) : Entitlement<int>(value)
{
}
