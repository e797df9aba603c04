using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetTriggers;

// The trigger of ValsaNia/src/Features/Presets/StandardPresetTriggers/DeviceStatePresetTrigger.cs that ValsaNia.Features's DeviceStatePresetTriggers.cs (the
// copy ValsaNia.Features builds) lacks: only the Windows preset settings offer it (the trigger monitor runs it).

/// <summary>Raised when the current preamp/player changes, not when initial selection occurs.</summary>
internal sealed class ActiveDeviceChangedPresetTrigger : IPresetTrigger
{
    public string Id => nameof(ActiveDeviceChangedPresetTrigger);
    public string DisplayName => "Selected Player / Amplifier Changed";
    public string Description => "Run when another player or amplifier is selected. Initial selection does not trigger it.";
    public string Category => "General";
    public bool AllowMultipleInstances => true;
}
