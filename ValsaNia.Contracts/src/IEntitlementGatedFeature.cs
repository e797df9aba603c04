using ValsaNia.Contracts.Features.Entitlement;

namespace ValsaNia.Contracts.Features;

/// <summary>
/// An <see cref="IFeature"/> that gates its own onboarding behind paid entitlement. 
/// 
/// The <see cref="IFeatureManager"/> consults this (via <see cref="IEntitlementService"/>)
/// during onboarding. When not entitled, the features provider should not register the
/// feature, but it STILL returns this feature from <c>GetAllFeatures()</c>. The UI then shows the
/// grayed-out, upgrade-pitch preview version.
/// </summary>
public interface IEntitlementGatedFeature : IFeature
{
    /// <summary>True when <paramref name="entitlementService"/> grants this feature.</summary>
    bool IsEntitled(IEntitlementService entitlementService);
}
