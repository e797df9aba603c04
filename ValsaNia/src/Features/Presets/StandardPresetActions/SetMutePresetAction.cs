using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

/// <summary>
/// Force a component's mute flag via <see cref="IVolumeControlCapability.ToggleMute"/> —
/// a no-op when the component is already in the requested state. Two derived actions
/// (<see cref="MutePresetAction"/>, <see cref="UnmutePresetAction"/>) fix the direction.
/// </summary>
internal abstract class SetMutePresetAction(IAudioComponentCapabilitiesResolver resolver)
    : IAudioComponentSpecificPresetAction
{
    public abstract string Id { get; }

    public abstract string DisplayName { get; }

    public abstract string Description { get; }

    /// <summary>The mute state the action enforces.</summary>
    protected abstract bool Muted { get; }

    /// <summary>
    /// Both mute directions share the amplifier category whichever device is chosen.
    /// </summary>
    public string Category => "Amplifier";

    public bool AllowMultipleInstances => true;

    public string GetAudioComponentId(PresetActionSettings settings)
        => PresetActionDevices.GetDeviceId(settings, "AudioComponentId");

    public async Task Execute(PresetExecutionContext context, PresetActionSettings settings)
    {
        // A missing or disconnected device is left to PresetActionDevices; unlike the skip
        // actions, this action has no silent skip path of its own.
        var component = PresetActionDevices.GetConnectedDevice(context, GetAudioComponentId(settings));
        var volumeControl = resolver.GetCapabilitiesFor(component).FindCapability<IVolumeControlCapability>()
                            ?? throw new InvalidOperationException(
                                "The selected device does not support volume control.");

        // Power comes before the read and the toggle, so the mute state is read from and changed
        // on a powered device.
        await PresetActionDevices.EnsurePoweredOn(component, resolver);

        // Mute can only be toggled, so the current state has to be known first; an unreadable
        // state throws rather than guessing, since toggling blind could invert it.
        var current = await volumeControl.GetVolume()
                      ?? throw new InvalidOperationException("Could not read the device's mute state.");
        if (current.IsMuted == Muted)
        {
            return; // no-op: already in the requested state
        }

        // ToggleMute flips the flag, and the early return above means it only runs when the state
        // differs from Muted, so the result should equal Muted.
        await volumeControl.ToggleMute();
        // Re-reading confirms the flip took effect; a null read or an unchanged flag throws
        // instead of reporting success.
        var after = await volumeControl.GetVolume();
        if (after is null || after.IsMuted != Muted)
        {
            throw new InvalidOperationException("The device did not confirm the requested mute state.");
        }
    }
}

/// <summary>Ensure the selected device is muted, doing nothing if it already is.</summary>
internal sealed class MutePresetAction(IAudioComponentCapabilitiesResolver resolver)
    : SetMutePresetAction(resolver)
{
    public override string Id => "MutePresetAction";
    public override string DisplayName => "Mute";
    public override string Description => "Mute the selected device, leaving it muted if it already is.";
    protected override bool Muted => true;
}

/// <summary>Ensure the selected device is unmuted, doing nothing if it already is.</summary>
internal sealed class UnmutePresetAction(IAudioComponentCapabilitiesResolver resolver)
    : SetMutePresetAction(resolver)
{
    public override string Id => "UnmutePresetAction";
    public override string DisplayName => "Unmute";
    public override string Description => "Unmute the selected device, leaving it unmuted if it already is.";
    protected override bool Muted => false;
}
