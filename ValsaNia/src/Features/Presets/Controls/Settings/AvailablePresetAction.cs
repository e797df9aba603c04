using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;

namespace ValsaNia.Features.Presets.Controls.Settings;

/// <summary>
/// List entry for an action offered to the user, wrapping the action and its already-added state.
/// </summary>
public class AvailablePresetAction(IPresetAction presetAction) : BaseViewModel
{
    #region Fields

    private bool _isAlreadyAdded;

    #endregion

    #region Properties

    public IPresetAction PresetAction { get; } = presetAction;

    public string DisplayName => PresetAction.DisplayName;

    public string Description => PresetAction.Description;

    public string ActionType => PresetAction.Id;

    /// <summary>
    /// Gets or sets the audio component ID for device-specific actions. Null for universal actions.
    /// </summary>
    public string? AudioComponentId { get; init; }

    /// <summary>
    /// Gets or sets the audio component item for display. Null for universal actions.
    /// </summary>
    public CompactAudioComponentItem? AudioComponent { get; init; }

    /// <summary>
    /// Gets a value indicating whether this action is device-specific.
    /// </summary>
    public bool HasAudioComponent => AudioComponent is not null;

    /// <summary>
    /// Raises change notification so the list can update when the flag changes after creation.
    /// </summary>
    public bool IsAlreadyAdded
    {
        get => _isAlreadyAdded;
        set => SetField(ref _isAlreadyAdded, value);
    }

    #endregion
}
