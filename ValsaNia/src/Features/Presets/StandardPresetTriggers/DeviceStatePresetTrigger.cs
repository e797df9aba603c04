/*
 * Describes the preset triggers that fire on state changes of one chosen audio component, plus one
 * trigger for a change of the selected player or amplifier. The device-state triggers derive from
 * one abstract base. The base fixes the category and the multiple-instance flag, and it reads the
 * target component id from the trigger's settings. Each subclass supplies only its Id, display
 * name and description, and each Id is its own class name. ActiveDeviceChangedPresetTrigger
 * implements the plain trigger interface, so it carries no component id.
 */
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetTriggers;

internal abstract class DeviceStatePresetTrigger : IAudioComponentSpecificPresetTrigger
{
    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public abstract string Description { get; }
    public string Category => "Music Player";
    /// <summary>
    /// Every subclass inherits this value, so each device-state trigger allows several instances.
    /// </summary>
    public bool AllowMultipleInstances => true;

    /// <summary>
    /// Reads the "AudioComponentId" entry from the settings parameters. A missing key or a null,
    /// empty or whitespace-only value throws an InvalidOperationException that asks for a device.
    /// Any other value is returned untrimmed, so " abc " comes back with its spaces.
    /// </summary>
    public string GetAudioComponentId(PresetTriggerSettings settings)
    {
        if (!settings.Parameters.TryGetValue("AudioComponentId", out var id) || string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidOperationException("Choose a device for this trigger.");
        }
        return id;
    }
}

internal sealed class PowerStateChangedPresetTrigger : DeviceStatePresetTrigger
{
    /// <summary>
    /// The Id comes from nameof, so renaming the class changes this Id string. The same holds for
    /// each trigger below.
    /// </summary>
    public override string Id => nameof(PowerStateChangedPresetTrigger);
    public override string DisplayName => "Power State Changed";
    public override string Description => "Run when the device turns on or enters standby.";
}

internal sealed class PlaybackStateChangedPresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => nameof(PlaybackStateChangedPresetTrigger);
    public override string DisplayName => "Playback State Changed";
    public override string Description => "Run when playback starts or becomes inactive (paused or stopped).";
}

internal sealed class PlaybackInactivePresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => nameof(PlaybackInactivePresetTrigger);
    public override string DisplayName => "Playback Inactive for a Duration";
    public override string Description => "Run once after continuous confirmed inactivity. Losing contact resets the timer.";
}

internal sealed class DeviceConnectionChangedPresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => nameof(DeviceConnectionChangedPresetTrigger);
    public override string DisplayName => "Device Connected / Disconnected";
    public override string Description => "Run when an observed device reconnects or loses its connection. The first connection only establishes its state.";
}

internal sealed class MuteStateChangedPresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => nameof(MuteStateChangedPresetTrigger);
    public override string DisplayName => "Mute State Changed";
    public override string Description => "Run when the device becomes muted or unmuted.";
}

internal sealed class DeviceGroupChangedPresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => nameof(DeviceGroupChangedPresetTrigger);
    public override string DisplayName => "Group Joined / Left";
    public override string Description => "Run when this device joins or leaves a multiroom group, as a leader or member.";
}

/// <summary>Raised when the current preamp/player changes, not when initial selection occurs.</summary>
internal sealed class ActiveDeviceChangedPresetTrigger : IPresetTrigger
{
    /// <summary>
    /// Implements IPresetTrigger directly rather than the device base, so it has no component
    /// lookup and sits under "General".
    /// </summary>
    public string Id => nameof(ActiveDeviceChangedPresetTrigger);
    public string DisplayName => "Selected Player / Amplifier Changed";
    public string Description => "Run when another player or amplifier is selected. Initial selection does not trigger it.";
    public string Category => "General";
    public bool AllowMultipleInstances => true;
}
