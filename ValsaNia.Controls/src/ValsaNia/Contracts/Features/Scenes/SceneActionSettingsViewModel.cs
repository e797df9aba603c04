using System;

namespace ValsaNia.Contracts.Features.Scenes;

/// <summary>
/// ViewModel for a scene action's settings UI. Each ISceneAction type provides its own
/// implementation of this class, which encapsulates the runtime UI state.
/// </summary>
public abstract class SceneActionSettingsViewModel : Controls.BaseViewModel
{
    /// <summary>
    /// Gets the scene action this ViewModel is for.
    /// </summary>
    public ISceneAction SceneAction { get; }

    /// <summary>
    /// Gets the settings model that this ViewModel represents.
    /// </summary>
    public SceneActionSettings Settings { get; }

    /// <summary>
    /// Event raised when the settings have changed.
    /// </summary>
    public event EventHandler? SettingsChanged;

    /// <summary>
    /// Keeps the action and settings it is given as they are; subclasses edit Settings in place
    /// rather than swapping it out.
    /// </summary>
    public SceneActionSettingsViewModel(
        ISceneAction sceneAction,
        SceneActionSettings settings)
    {
        SceneAction = sceneAction;
        Settings = settings;
    }

    /// <summary>
    /// Subclasses call this after changing Settings so that listeners can react, since nothing is
    /// raised on its own.
    /// </summary>
    protected void RaiseSettingsChanged()
    {
        // With no subscribers the null-conditional skips the call, so raising is harmless before
        // anyone listens.
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}
