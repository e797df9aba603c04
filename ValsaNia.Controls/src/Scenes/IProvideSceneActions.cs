using System.Windows.Controls;
using ValsaNia.Contracts.Features.Scenes;

namespace ValsaNia.Controls.Scenes;

/// <summary>
/// Provides scene action definitions and UI controls for configuring scene actions.
/// </summary>
public interface IProvideSceneActions
{
    /// <summary>
    /// Gets the info about each supported scene action.
    /// </summary>
    /// <returns>Info about each supported scene action.</returns>
    SceneActionRegistration[] GetSceneActions();

    /// <summary>
    /// Creates a ViewModel model to this control and create a user control to configure the specified scene action model.
    /// The user control's DataContext must be set to the returned ViewModel.
    /// </summary>
    /// <param name="actionSettings">Scene action model to edit.</param>
    /// <param name="settingsViewModel">ViewModel to edit the scene action.</param>
    /// <param name="settingsControl">Control with the scene action fields.  DataContext must be set to the ViewModel.</param>
    /// <returns>True if a user control could be created, false otherwise.</returns>
    bool CreateControlForSceneAction(SceneActionSettings actionSettings, out SceneActionSettingsViewModel? settingsViewModel, out UserControl? settingsControl);
}
