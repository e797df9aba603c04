namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

/// <summary>
/// Row view-model for one preset. Name, Value and CommandId are fixed at construction, and only the
/// active flag and the hotkey text change afterwards.
/// </summary>
public class DiracPresetItemViewModel : DiracViewModel
{
    private bool _isActive;
    private string _hotkeyDisplayString = string.Empty;

    public string Name { get; }
    public string Value { get; }
    public string CommandId { get; }

    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    /// <summary>
    /// The currently configured hotkey display string for this preset command, or empty if none
    /// is configured. Refreshed when the user saves a new hotkey from Settings.
    /// </summary>
    public string HotkeyDisplayString
    {
        get => _hotkeyDisplayString;
        set => SetField(ref _hotkeyDisplayString, value);
    }

    public DiracPresetItemViewModel(DiracPreset preset)
    {
        Name = preset.Name;
        Value = preset.Value;
        _isActive = preset.IsActive;
        // The "SelectDiracPreset:" prefix plus the preset value must match the command the
        // registry holds, because unregistering and hotkey lookup both find commands by this id.
        CommandId = $"SelectDiracPreset:{preset.Value}";
    }
}
