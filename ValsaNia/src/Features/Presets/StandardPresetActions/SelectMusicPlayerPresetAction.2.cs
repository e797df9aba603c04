namespace ValsaNia.Features.Presets.StandardPresetActions;

using System.Threading.Tasks;
using AudioComponents.Services;
using Contracts.Features.AudioComponents;
using Contracts.Features.Presets;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// A preset action that switches to a specific music player when executed.
/// </summary>
/// <param name="musicPlayerController">The music player controller to use to switch to the selected music player.</param>
internal class SelectMusicPlayerPresetAction(
    [FromKeyedServices(AudioComponentType.MusicPlayer)]
    IAudioComponentController musicPlayerController)
    : IPresetAction
{
    /// <summary>
    /// Name under which the target audio component ID is stored as a parameter.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";

    /// <summary>
    /// Stable, persisted identifier for this preset action type.
    /// </summary>
    public string Id => "SelectMusicPlayerPresetAction";

    /// <summary>
    /// Human-readable name of this preset action type.
    /// </summary>
    public string DisplayName => "Select Music Player";

    /// <summary>
    /// Human-readable description of this preset action type.
    /// </summary>
    public string Description =>
        "Switch to a specific music player when the Preset is activated";

    /// <summary>
    /// Category this preset action belongs to.
    /// </summary>
    public string Category => "General";

    /// <summary>
    /// Executes this preset action, switching the audio component to the specified one.
    /// </summary>
    /// <param name="context">The execution context providing access to audio components.</param>
    /// <param name="actionSettings">The per-preset settings for this action, specifying the target audio component.</param>
    public Task Execute(PresetExecutionContext context,
        PresetActionSettings actionSettings)
    {
        // With no component ID configured, the action does nothing and completes successfully
        // instead of throwing.
        if (!actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName,
                out var audioComponentId))
        {
            return Task.CompletedTask;
        }

        // The task from the keyed music player controller is returned directly, so any failure in
        // attaching surfaces to whoever awaits Execute.
        return musicPlayerController.AttachToComponent(audioComponentId);
    }
}
