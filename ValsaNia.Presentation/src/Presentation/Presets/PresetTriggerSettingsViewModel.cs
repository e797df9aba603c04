using System;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Presentation.Presets;

/// <summary>
/// Describes where a preset trigger can be configured.
/// <see cref="AudioComponentIds"/> is null for category triggers.
/// </summary>
public class PresetTriggerRegistration
{
    /// <summary>
    /// Trigger registrations have no general form; null ids means the whole category.
    /// </summary>
    public IPresetTrigger PresetTrigger { get; }
    public string[]? AudioComponentIds { get; }

    private PresetTriggerRegistration(IPresetTrigger presetTrigger, string[]? audioComponentIds)
    {
        PresetTrigger = presetTrigger;
        AudioComponentIds = audioComponentIds;
    }

    public static PresetTriggerRegistration ForCategory(IPresetTrigger presetTrigger) => new(presetTrigger, null);
    /// <summary>
    /// The array is kept as given, so later changes by the caller show through.
    /// </summary>
    public static PresetTriggerRegistration ForSpecificComponents(IPresetTrigger presetTrigger, string[] audioComponentIds) =>
        new(presetTrigger, audioComponentIds);
}

/// <summary>
/// Base view model for editing the <see cref="Settings"/> of one preset trigger
/// (mirrors <see cref="PresetActionSettingsViewModel"/>).
/// </summary>
public abstract class PresetTriggerSettingsViewModel(
    IPresetTrigger presetTrigger,
    PresetTriggerSettings settings) : BaseViewModel
{
    public IPresetTrigger PresetTrigger { get; } = presetTrigger;
    public PresetTriggerSettings Settings { get; } = settings;

    public event EventHandler? SettingsChanged;

    /// <summary>
    /// Derived editors call this after changing Settings so owners can react.
    /// </summary>
    protected void RaiseSettingsChanged() => SettingsChanged?.Invoke(this, EventArgs.Empty);
}
