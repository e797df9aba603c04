namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;

/// <summary>
/// Operations for Dirac Live processing profiles stored on an audio component.
/// </summary>
public interface IDiracProfileCapability : ICapability
{
    /// <summary>
    /// Lists the profiles stored on the component.
    /// </summary>
    Task<IReadOnlyList<DiracProfile>> GetProfiles();
    /// <summary>
    /// Takes the value identifying a profile, as returned in the profile list.
    /// </summary>
    Task<OperationResult> SelectProfile(string profileValue);
}
