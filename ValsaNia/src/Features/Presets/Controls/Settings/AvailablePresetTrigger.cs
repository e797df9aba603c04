using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;

namespace ValsaNia.Features.Presets.Controls.Settings;

/// <summary>
/// List entry for a trigger in the add-trigger dialog; device triggers carry the component Id and
/// item that they were built for.
/// </summary>
internal class AvailablePresetTrigger(IPresetTrigger presetTrigger) : BaseViewModel
{
    #region Fields

    private bool _isAlreadyAdded;

    #endregion

    #region Properties

    public IPresetTrigger PresetTrigger { get; } = presetTrigger;

    public string DisplayName => PresetTrigger.DisplayName;

    public string Description => PresetTrigger.Description;

    public string TriggerType => PresetTrigger.Id;

    /// <summary>
    /// Gets or sets the audio component ID for device-specific triggers. Null for universal triggers.
    /// </summary>
    public string? AudioComponentId { get; init; }

    /// <summary>
    /// Gets or sets the audio component item for display. Null for universal triggers.
    /// </summary>
    public CompactAudioComponentItem? AudioComponent { get; init; }

    /// <summary>
    /// Gets a value indicating whether this trigger is device-specific.
    /// </summary>
    public bool HasAudioComponent => AudioComponent is not null;

    /// <summary>
    /// Set at creation from the already-added keys; notifies so a bound view can disable the entry.
    /// </summary>
    public bool IsAlreadyAdded
    {
        get => _isAlreadyAdded;
        set => SetField(ref _isAlreadyAdded, value);
    }

    #endregion
}
