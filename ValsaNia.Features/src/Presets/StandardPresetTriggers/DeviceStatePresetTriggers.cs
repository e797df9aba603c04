/*
 * Defines the device-state preset triggers, which share one base class. Each concrete trigger
 * supplies only its Id, display name and description. The base class fixes the category, allows
 * several instances and reads the target device from the trigger's settings. Callers get the
 * device to observe through GetAudioComponentId. It refuses settings that name no device, so a
 * trigger saved without a device fails as soon as its device is asked for.
 */
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetTriggers;

/// <summary>
/// Common configuration semantics for standard device-state triggers.
/// </summary>
internal abstract class DeviceStatePresetTrigger : IAudioComponentSpecificPresetTrigger
{
    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public string Category => "Music Player";
    public abstract string Description { get; }
    /// <summary>
    /// True for every subclass, so one trigger type can be configured more than once, each instance
    /// with its own settings.
    /// </summary>
    public bool AllowMultipleInstances => true;

    public string GetAudioComponentId(PresetTriggerSettings settings)
    {
        // A missing AudioComponentId key, an empty value and a whitespace-only value all raise the
        // same exception, whose message is worded for the user; any other value is returned as
        // stored, without trimming.
        if (!settings.Parameters.TryGetValue("AudioComponentId", out string? deviceId) || string.IsNullOrWhiteSpace(deviceId))
            throw new InvalidOperationException("Choose a device for this trigger.");
        return deviceId;
    }
}

/// <summary>Runs when a selected device's power state changes.</summary>
internal sealed class PowerStateChangedPresetTrigger : DeviceStatePresetTrigger
{
    /// <summary>
    /// Each subclass uses its own class name as its Id.
    /// </summary>
    public override string Id => "PowerStateChangedPresetTrigger";
    public override string DisplayName => "Power State Changed";
    public override string Description => "Run when the device turns on or enters standby.";
}

/// <summary>Runs when a selected device's playback state changes.</summary>
internal sealed class PlaybackStateChangedPresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => "PlaybackStateChangedPresetTrigger";
    public override string DisplayName => "Playback State Changed";
    public override string Description => "Run when playback starts or becomes inactive (paused or stopped).";
}

/// <summary>Runs once after continuous observation of inactive playback.</summary>
internal sealed class PlaybackInactivePresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => "PlaybackInactivePresetTrigger";
    public override string DisplayName => "Playback Inactive for a Duration";
    /// <summary>
    /// The timer and reset behaviour appears only in this description text; this class reads no
    /// duration setting.
    /// </summary>
    public override string Description => "Run once after continuous confirmed inactivity. Losing contact resets the timer.";
}

/// <summary>Runs when device observation connects or disconnects.</summary>
internal sealed class DeviceConnectionChangedPresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => "DeviceConnectionChangedPresetTrigger";
    public override string DisplayName => "Device Connected / Disconnected";
    public override string Description => "Run when an observed device reconnects or loses its connection. The first connection only establishes its state.";
}

/// <summary>Runs when a selected device is muted or unmuted.</summary>
internal sealed class MuteStateChangedPresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => "MuteStateChangedPresetTrigger";
    public override string DisplayName => "Mute State Changed";
    public override string Description => "Run when the device becomes muted or unmuted.";
}

/// <summary>Runs when a device joins or leaves a multiroom group.</summary>
internal sealed class DeviceGroupChangedPresetTrigger : DeviceStatePresetTrigger
{
    public override string Id => "DeviceGroupChangedPresetTrigger";
    public override string DisplayName => "Group Joined / Left";
    public override string Description => "Run when this device joins or leaves a multiroom group, as a leader or member.";
}
