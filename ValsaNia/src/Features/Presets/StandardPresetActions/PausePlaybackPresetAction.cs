/*
 * Pauses playback on a music player, either the one picked in the action's settings or whichever
 * player is controlled when the action runs. Both classes funnel into the shared static Pause,
 * which requires a connected device with a playback-control capability, powers the device on
 * through PresetActionDevices.EnsurePoweredOn, and then pauses it. The two classes differ only in
 * how they find the device: by the stored id through the execution context, or through
 * IControlledAudioComponentResolver at run time.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

/// <summary>Preset action that pauses playback on the selected music player.</summary>
internal sealed class PausePlaybackPresetAction : IAudioComponentSpecificPresetAction
{
    private readonly IAudioComponentCapabilitiesResolver _resolver;

    public PausePlaybackPresetAction(IAudioComponentCapabilitiesResolver resolver)
    {
        _resolver = resolver;
    }

    public string Id => "PausePlaybackPresetAction";
    public string DisplayName => "Pause Playback";
    public string Description => "Pause playback on the selected music player.";
    public string Category => "Music Player";
    public bool AllowMultipleInstances => true;

    public string GetAudioComponentId(PresetActionSettings settings) => PresetActionDevices.GetDeviceId(settings, "AudioComponentId");

    public Task Execute(PresetExecutionContext context, PresetActionSettings settings)
        => Pause(PresetActionDevices.GetConnectedDevice(context, GetAudioComponentId(settings)), _resolver);

    /// <summary>
    /// The checks run in a fixed order so that the message names the first problem: connection,
    /// then capability, and only then power. As a result, a device that lacks playback control is
    /// never woken.
    /// </summary>
    internal static async Task Pause(IAudioComponent component, IAudioComponentCapabilitiesResolver resolver)
    {
        if (component.Status != AudioComponentStatus.Connected)
        {
            throw new InvalidOperationException("The selected player is not connected.");
        }
        var playback = resolver.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>();
        if (playback is null)
        {
            throw new InvalidOperationException("The selected device does not support playback control.");
        }
        await PresetActionDevices.EnsurePoweredOn(component, resolver);
        await playback.Pause();
    }
}

/// <summary>Pauses playback on whichever music player is currently selected.</summary>
internal sealed class PausePlaybackOnCurrentMusicPlayerPresetAction : ICurrentAudioComponentPresetAction
{
    private readonly IControlledAudioComponentResolver _controlledComponents;
    private readonly IAudioComponentCapabilitiesResolver _resolver;

    public PausePlaybackOnCurrentMusicPlayerPresetAction(
        IControlledAudioComponentResolver controlledComponents,
        IAudioComponentCapabilitiesResolver resolver)
    {
        _controlledComponents = controlledComponents;
        _resolver = resolver;
    }

    public string Id => "PausePlaybackOnCurrentMusicPlayerPresetAction";
    public string DisplayName => "Pause Playback (Current Player)";
    public string Description => "Pause playback on the music player selected when this action runs.";
    public string Category => "General";
    public bool AllowMultipleInstances => true;

    /// <summary>
    /// Always reports Player regardless of the settings, matching the type that Execute passes to
    /// the resolver.
    /// </summary>
    public AudioComponentType GetAudioComponentType(PresetActionSettings settings) => AudioComponentType.Player;

    public Task Execute(PresetExecutionContext context, PresetActionSettings settings)
    {
        // The device is looked up on every run rather than stored, so the action follows the
        // player selected at that moment; if no player is selected, it throws.
        var component = _controlledComponents.FindControlledAudioComponent(AudioComponentType.Player)
            ?? throw new InvalidOperationException("No music player is currently selected.");
        return PausePlaybackPresetAction.Pause(component, _resolver);
    }
}
