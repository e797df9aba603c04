/*
 * Defines a read-only profile holding a name, value and active flag, and a capability that lists
 * profiles and selects one by a value string.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.DiracPlugin.Features.Dirac;

public class DiracProfile(string name, string value, bool isActive)
{
    public string Name { get; } = name;
    public string Value { get; } = value;
    public bool IsActive { get; } = isActive;

    /// <summary>
    /// Returns only Name, so anywhere a profile is turned into text shows its name and not its
    /// Value.
    /// </summary>
    public override string ToString() => Name;
}

public interface IDiracProfileCapability : ICapability
{
    Task<IReadOnlyList<DiracProfile>> GetProfiles();
    Task SelectProfile(string profileValue);
}
