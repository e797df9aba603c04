using System;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Presentation.Presets;

/// <summary>
/// Describes where a preset action can be configured.
/// Either <see cref="IsGeneral"/> or <see cref="AudioComponentIds"/>.
/// </summary>
public class PresetActionRegistration
{
    /// <summary>
    /// Exactly one shape holds: General has IsGeneral true and no ids, ForCategory has neither,
    /// ForSpecificComponents has ids.
    /// </summary>
    public IPresetAction PresetAction { get; }
    public bool IsGeneral { get; }
    public string[]? AudioComponentIds { get; }

    /// <summary>
    /// Private so that instances come only from the three factories, which keep that combination
    /// consistent.
    /// </summary>
    private PresetActionRegistration(IPresetAction presetAction, bool isGeneral, string[]? audioComponentIds)
    {
        PresetAction = presetAction;
        IsGeneral = isGeneral;
        AudioComponentIds = audioComponentIds;
    }

    public static PresetActionRegistration General(IPresetAction presetAction) => new(presetAction, isGeneral: true, null);
    public static PresetActionRegistration ForCategory(IPresetAction presetAction) => new(presetAction, isGeneral: false, null);
    /// <summary>
    /// The array is kept as given, so later changes by the caller show through.
    /// </summary>
    public static PresetActionRegistration ForSpecificComponents(IPresetAction presetAction, string[] audioComponentIds) =>
        new(presetAction, isGeneral: false, audioComponentIds);
}

/// <summary>
/// Base view model for editing the <see cref="Settings"/> of one preset action.
/// </summary>
public abstract class PresetActionSettingsViewModel(
    IPresetAction presetAction,
    PresetActionSettings settings) : BaseViewModel
{
    public IPresetAction PresetAction { get; } = presetAction;
    public PresetActionSettings Settings { get; } = settings;

    public event EventHandler? SettingsChanged;

    /// <summary>
    /// Derived editors call this after changing Settings so owners can react.
    /// </summary>
    protected void RaiseSettingsChanged() => SettingsChanged?.Invoke(this, EventArgs.Empty);
}
