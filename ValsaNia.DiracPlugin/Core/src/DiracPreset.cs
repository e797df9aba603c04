namespace ValsaNia.DiracPlugin.Features.Dirac;

/// <summary>
/// Represents an available Dirac preset for the control UI.
/// </summary>
public class DiracPreset
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DiracPreset"/> class.
    /// </summary>
    /// <param name="name">The display name of the preset.</param>
    /// <param name="value">The preset value used when selecting the preset.</param>
    /// <param name="isActive">A value indicating whether the preset is currently active.</param>
    public DiracPreset(string name, string value, bool isActive)
    {
        Name = name;
        Value = value;
        IsActive = isActive;
    }

    /// <summary>
    /// Gets the preset display name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the preset value used when selecting the preset.
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// Gets a value indicating whether the preset is currently active.
    /// </summary>
    public bool IsActive { get; }

    /// <summary>
    /// Returns the display name for the preset.
    /// </summary>
    public override string ToString()
    {
        // Returns the name so list controls that display items through ToString show the preset
        // name.
        return Name;
    }
}
