using ValsaNia.Presentation.Presets;
using ValsaNia.Contracts.Features.Presets;
using System.Windows.Controls;

namespace ValsaNia.Controls.Presets;

/// <summary>
/// Interface for features that provide preset triggers.
/// Implement this interface in your feature class to provide preset triggers for the preset system.
/// </summary>
public interface IProvidePresetTriggers
{
    /// <summary>
    /// Gets all preset triggers that this feature can provide.
    /// </summary>
    /// <returns>Array of preset trigger registrations</returns>
    PresetTriggerRegistration[] GetPresetTriggers();

    /// <summary>
    /// Creates a settings view model and control for the specified preset trigger type.
    /// This method should create the view model and (if applicable) the settings control.
    /// </summary>
    /// <param name="triggerSettings">The preset trigger settings to create view model for</param>
    /// <param name="settingsViewModel">The created settings view model, if the trigger type is supported</param>
    /// <param name="settingsControl">The created settings control, if the trigger type is supported (null if no settings needed)</param>
    /// <returns>True if the trigger type is supported by this feature, false otherwise</returns>
    bool CreateControlForPresetTrigger(PresetTriggerSettings triggerSettings, out PresetTriggerSettingsViewModel? settingsViewModel, out UserControl? settingsControl);
}
