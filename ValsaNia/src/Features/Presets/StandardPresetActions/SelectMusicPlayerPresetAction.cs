/*
 * Preset action that makes the music player controller attach to the component whose id is stored
 * in the action's settings. If no id is stored, the step is skipped.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Features.AudioComponents.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Presets.StandardPresetActions
{
  internal class SelectMusicPlayerPresetAction : IPresetAction
  {
    private readonly IAudioComponentController _musicPlayerController;

    /// <summary>
    /// Dependency injection supplies the controller registered under the MusicPlayer key, while the
    /// Amplifier-keyed one goes to the amplifier action.
    /// </summary>
    public SelectMusicPlayerPresetAction([FromKeyedServices(AudioComponentType.MusicPlayer)] IAudioComponentController musicPlayerController)
    {
      _musicPlayerController = musicPlayerController;
    }

    public const string AudioComponentIdParameterName = "AudioComponentId";

    public string Id => "SelectMusicPlayerPresetAction";

    public string DisplayName => "Select Music Player";

    public string Description => "Switch to a specific music player when the Preset is activated";

    public string Category => "General";

    public Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
      if (!actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        return Task.CompletedTask;

      // The controller's task is returned without awaiting, so its completion or failure becomes
      // this action's own.
      return _musicPlayerController.AttachToComponent(audioComponentId);
    }
  }
}
