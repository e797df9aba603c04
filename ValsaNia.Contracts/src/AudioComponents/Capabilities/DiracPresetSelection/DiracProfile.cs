/*
 * Immutable profile holding a name, a value and an active flag; ToString returns only the name.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;

public class DiracProfile(string name, string value, bool isActive)
{
    public string Name { get; } = name;

    public string Value { get; } = value;

    public bool IsActive { get; } = isActive;

    public override string ToString()
    {
        return Name;
    }
}
