using ValsaNia.Presentation.Presets;
using ValsaNia.Contracts.Features.Presets;
using System.Windows.Controls;

namespace ValsaNia.Controls.Presets;

/// <summary>
/// Interface for features that provide preset actions.
/// Implement this interface in your feature class to provide preset actions for the preset system.
/// </summary>
public interface IProvidePresetActions
{
    /// <summary>
    /// Gets all preset actions that this feature can provide.
    /// </summary>
    /// <returns>Array of preset action registrations</returns>
    PresetActionRegistration[] GetPresetActions();

    /// <summary>
    /// Creates a settings view model and control for the specified preset action type.
    /// This method should create the view model and (if applicable) the settings control.
    /// </summary>
    /// <param name="actionSettings">The preset action settings to create view model for</param>
    /// <param name="settingsViewModel">The created settings view model, if the action type is supported</param>
    /// <param name="settingsControl">The created settings control, if the action type is supported (null if no settings needed)</param>
    /// <returns>True if the action type is supported by this feature, false otherwise</returns>
    bool CreateControlForPresetAction(PresetActionSettings actionSettings, out PresetActionSettingsViewModel? settingsViewModel, out UserControl? settingsControl);
}
