namespace ValsaNia.DiracPlugin.Features.Dirac;

/// <summary>
/// A Dirac Live preset as reported by the device.
/// </summary>
/// <param name="name">Preset name.</param>
/// <param name="value">Preset value to select it.</param>
/// <param name="isActive">Whether the preset is the one currently in use.</param>
public class DiracPreset(string name, string value, bool isActive)
{
    public string Name { get; } = name;
    public string Value { get; } = value;

    public bool IsActive { get; } = isActive;

    /// <summary>
    /// The name alone is returned, so a combo box or list bound to presets shows the name without a
    /// display template.
    /// </summary>
    public override string ToString() => Name;
}
