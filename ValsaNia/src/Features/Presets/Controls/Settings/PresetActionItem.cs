/*
 * Wraps a configured preset action for the settings list. It pairs the action definition with its
 * stored settings, its settings view model and the control that edits them. The constructor binds
 * that control to the view model and seeds Order from the settings. Later Order changes are
 * written back to the settings.
 */
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings;

internal class PresetActionItem : BaseViewModel
{
    #region Fields

    private int _order;
    private bool _isExpanded = true;

    #endregion

    #region Constructor

    public PresetActionItem(
        IPresetAction presetAction,
        PresetActionSettings settings,
        PresetActionSettingsViewModel settingsViewModel,
        System.Windows.Controls.UserControl settingsControl,
        CompactAudioComponentItem? audioComponent)
    {
        PresetAction = presetAction;
        Settings = settings;
        SettingsViewModel = settingsViewModel;
        SettingsControl = settingsControl;
        // Binds the supplied control to the supplied view model before the item is used.
        SettingsControl.DataContext = settingsViewModel;
        _order = settings.Order;
        AudioComponent = audioComponent;
    }

    #endregion

    #region Properties

    public IPresetAction PresetAction { get; }
    public PresetActionSettings Settings { get; }

    public PresetActionSettingsViewModel SettingsViewModel { get; }

    public System.Windows.Controls.UserControl SettingsControl { get; }
    public string DisplayName => PresetAction.DisplayName;

    public string Description => PresetAction.Description;

    public string ActionType => Settings.Type;

    public string Category => PresetAction.Category;

    /// <summary>
    /// Only these two categories count as device-specific; any other category, General included,
    /// gets the fallback icon below.
    /// </summary>
    public bool IsDeviceSpecific => Category is "Amplifier" or "Music Player";

    public CompactAudioComponentItem? AudioComponent { get; }

    public bool HasAudioComponent => AudioComponent is not null;

    public string CategoryIcon => Category switch
    {
        "Amplifier" => "\uE7F5",
        "Music Player" => "\uE8D6",
        _ => "\uE768"
    };

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    public int Order
    {
        get => _order;
        set
        {
            // Settings.Order is written only when SetField reports a change, which keeps the
            // stored order in step with the displayed one.
            if (SetField(ref _order, value))
            {
                Settings.Order = value;
            }
        }
    }

    #endregion
}
