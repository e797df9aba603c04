/*
 * Preset step that pauses playback on one music player. Execute resolves the connected device from
 * the AudioComponentId setting and passes it to Pause, which checks connection and capability
 * before powering the device on and pausing.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal sealed class PausePlaybackPresetAction(IAudioComponentCapabilitiesResolver resolver) : IAudioComponentSpecificPresetAction
{
    public string Id => "PausePlaybackPresetAction";
    public string DisplayName => "Pause Playback";
    public string Description => "Pause playback on the selected music player.";
    public string Category => "Music Player";
    public bool AllowMultipleInstances => true;
    public string GetAudioComponentId(PresetActionSettings settings) => PresetActionDevices.GetDeviceId(settings, "AudioComponentId");

    public Task Execute(PresetExecutionContext context, PresetActionSettings settings) =>
        Pause(PresetActionDevices.GetConnectedDevice(context, GetAudioComponentId(settings)), resolver);

    internal static async Task Pause(IAudioComponent component, IAudioComponentCapabilitiesResolver resolver)
    {
        // The status guard lives in Pause itself, so any caller passing a component gets it, not
        // only Execute.
        if (component.Status != AudioComponentStatus.Connected) throw new InvalidOperationException("The selected player is not connected.");
        // The capability lookup throws before any power-on call, so a device without playback
        // control is never powered on by this step.
        var playback = resolver.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>() ?? throw new InvalidOperationException("The selected device does not support playback control.");
        // Awaited in sequence: the pause command goes out only after the power-on call completes.
        await PresetActionDevices.EnsurePoweredOn(component, resolver);
        await playback.Pause();
    }
}
