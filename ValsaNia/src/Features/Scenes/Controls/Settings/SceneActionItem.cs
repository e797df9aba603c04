/*
 * Wraps one configured scene action for the UI, pairing it with its settings, its settings view
 * model and its settings control. Order writes back to the underlying SceneActionSettings.
 */
using System.Windows.Controls;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;

namespace ValsaNia.Features.Scenes.Controls.Settings;

/// <summary>
/// Represents a scene action for display in the UI
/// </summary>
class SceneActionItem : BaseViewModel
{
    private int _order;
    private bool _isExpanded = true;

    public SceneActionItem(ISceneAction sceneAction, SceneActionSettings settings, SceneActionSettingsViewModel settingsViewModel, UserControl settingsControl, CompactAudioComponentItem? audioComponent)
    {
        SceneAction = sceneAction;
        Settings = settings;
        SettingsViewModel = settingsViewModel;
        SettingsControl = settingsControl;
        // The control's DataContext is set here, so its bindings resolve against the settings view
        // model.
        SettingsControl.DataContext = settingsViewModel;
        // The field is seeded directly from the settings; going through the Order setter would
        // write the same value back.
        _order = settings.Order;
        AudioComponent = audioComponent;
    }

    public ISceneAction SceneAction { get; }
    public SceneActionSettings Settings { get; }
    public SceneActionSettingsViewModel SettingsViewModel { get; }
    public UserControl SettingsControl { get; }
    public string DisplayName => SceneAction.DisplayName;
    public string Description => SceneAction.Description;
    /// <summary>
    /// This is taken from the stored settings, not from SceneAction.Id.
    /// </summary>
    public string ActionType => Settings.Type;
    public string Category => SceneAction.Category;
    /// <summary>
    /// Only these two exact category strings count as device-specific.
    /// </summary>
    public bool IsDeviceSpecific => Category == "Amplifier" || Category == "Music Player";
    public CompactAudioComponentItem? AudioComponent { get; }
    public bool HasAudioComponent => AudioComponent is not null;
    /// <summary>
    /// Any other category falls back to the same glyph the add dialog uses for its General group.
    /// </summary>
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
            // Settings.Order is written only when the value actually changes.
            if (SetField(ref _order, value))
            {
                Settings.Order = value;
            }
        }
    }
}
