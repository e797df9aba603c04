namespace ValsaNia.Contracts.Features.ApplicationFeatures;

/// <summary>
/// Activates a registered secondary mode and optionally provides a payload
/// to the mode's <see cref="ISecondaryModeContentInitializer"/>.
/// </summary>
public interface ISecondaryModeActivationService
{
    /// <summary>
    /// The payload is handed to the mode's content initializer and may be null.
    /// </summary>
    void Activate(string modeId, object payload = null);
}
