/*
 * One entry in a comparison list: either a Dirac preset, optionally the room-correction-off entry,
 * or a saved user preset, with selection and current-entry flags for binding.
 */
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public class ComparisonItemViewModel : DiracViewModel
{
    /// <summary>
    /// New entries start selected.
    /// </summary>
    private bool _isSelected = true;
    private bool _isCurrent;
    private string _name;

    protected ComparisonItemViewModel(string name, string value)
    {
        _name = name;
        Value = value;
    }

    public ComparisonItemViewModel(DiracPreset preset, bool isDiracOff = false)
        : this(preset.Name, preset.Value) => IsDiracOff = isDiracOff;

    public ComparisonItemViewModel(Preset preset)
        : this(preset.Name, preset.Id) => UserPreset = preset;

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public string Value { get; }

    public Preset? UserPreset { get; }

    public bool IsDiracOff { get; }

    /// <summary>
    /// UserPreset is checked first, so a user preset entry never reads as Dirac-off. Value holds
    /// the preset's Id for user presets and the Dirac preset's Value otherwise.
    /// </summary>
    public virtual string Description => UserPreset is not null ? "Saved HiFi Control Preset" : IsDiracOff ? "Room correction off" : "Dirac profile";

    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

    public bool IsCurrent { get => _isCurrent; set => SetField(ref _isCurrent, value); }
}
