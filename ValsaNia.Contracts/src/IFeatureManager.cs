/*
 * Onboards and removes features asynchronously and lists the active ones.
 */
namespace ValsaNia.Contracts.Features;

public interface IFeatureManager
{
    Task Onboard(IFeature feature);
    Task Remove(IFeature feature);
    IFeature[] GetAllActiveFeatures();
}
