using ValsaNia.Controls;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

/// <summary>
/// Represents a single Dirac preset in the preset selector.
/// </summary>
public class DiracPresetItemViewModel : BaseViewModel
{
    private bool _isActive;
    private string _hotkeyDisplayString = string.Empty;

    /// <summary>
    /// The preset name to display (e.g., "Cinema", "Stream", "Bypass").
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The preset value to send to the amplifier (e.g., "1", "2", "0").
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// The command ID for this preset (e.g., "SelectDiracPreset:1").
    /// </summary>
    public string CommandId { get; }

    /// <summary>
    /// Whether this preset is the currently active preset.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    /// <summary>
    /// The hotkey binding display string (if a hotkey is bound to this preset).
    /// </summary>
    public string HotkeyDisplayString
    {
        get => _hotkeyDisplayString;
        set => SetField(ref _hotkeyDisplayString, value);
    }

    /// <summary>
    /// Creates a new preset item view model.
    /// </summary>
    public DiracPresetItemViewModel(DiracPreset preset)
    {
        Name = preset.Name;
        Value = preset.Value;
        // Set on the field so construction raises no change notification; later changes go through
        // IsActive.
        _isActive = preset.IsActive;
        // Must stay in step with the command the factory registers for this preset, since
        // unregistering and hotkey lookup find it by this ID.
        CommandId = $"SelectDiracPreset:{preset.Value}";
    }
}
