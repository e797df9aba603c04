/*
 * Preset action that routes a music player component's audio to a chosen playback device. The
 * component id and device id come from the settings, the component comes from the execution
 * context, and device selection comes from the capabilities the resolver reports for it. A missing
 * component id or a failed switch throws. A missing device id, an unknown component or a missing
 * capability leaves everything unchanged.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions
{
  internal class SelectPlaybackDevicePresetAction : IAudioComponentSpecificPresetAction
  {
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public SelectPlaybackDevicePresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
      _capabilitiesProvider = capabilitiesProvider;
    }

    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string PlaybackDeviceIdParameterName = "PlaybackDeviceId";

    public string Id => "SelectPlaybackDevicePresetAction";

    public string DisplayName => "Select Playback Device";

    public string Description => "Route audio to a specific playback device on the music player when the Preset is activated";

    public string Category => "Music Player";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
      // This runs before the device id check, so settings lacking AudioComponentId fail even if
      // PlaybackDeviceId is missing too.
      var audioComponentId = GetAudioComponentId(actionSettings);
      if (!actionSettings.Parameters.TryGetValue(PlaybackDeviceIdParameterName, out var deviceId))
        return;

      if (!context.Components.TryGetValue(audioComponentId, out var component))
        return;

      var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);

      // A null result also fails this pattern, so components without playback device selection are
      // passed over.
      if (capabilities.FindCapability<IPlaybackDeviceSelectionCapability>() is not IPlaybackDeviceSelectionCapability playbackDeviceSelection)
        return;

      // The device id is passed on as the raw string from the settings, with no parsing.
      var result = await playbackDeviceSelection.SetActivePlaybackDevice(deviceId);

      if (!result.IsSuccess)
        throw new InvalidOperationException(result.FailureReason ?? $"Couldn't switch to playback device \"{deviceId}\".");
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
      if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        return audioComponentId;

      throw new InvalidOperationException("AudioComponentId parameter is required for SelectPlaybackDevicePresetAction.");
    }
  }
}
