/*
 * Called with the activation payload, which may be null, when secondary mode content is activated.
 */
namespace ValsaNia.Contracts.Features.ApplicationFeatures;

public interface ISecondaryModeContentInitializer
{
    void OnActivated(object payload);
}
