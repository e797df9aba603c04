/*
 * Switches a device on or into standby as a preset step. PowerPresetAction does the shared work:
 * it reads the required device id, finds the device in the execution context, and checks that the
 * device is connected and has a power-control capability. It then runs ExecutePowerCommand, which
 * PowerOnPresetAction maps to PowerOn and StandbyPresetAction maps to Standby. A failed
 * OperationResult is raised as an InvalidOperationException with the device's reason or a generic
 * message.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

/// <summary>
/// Shared implementation for preset actions that change the power state of a device.
/// </summary>
internal abstract partial class PowerPresetAction : IAudioComponentSpecificPresetAction
{
    /// <summary>
    /// Aliases the shared parameter name, so power actions store the device id under the same key
    /// that PresetActionDevices uses.
    /// </summary>
    public const string AudioComponentIdParameterName = PresetActionDevices.AudioComponentIdParameterName;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;

    protected PowerPresetAction(IAudioComponentCapabilitiesResolver capabilitiesResolver)
    {
        _capabilitiesResolver = capabilitiesResolver;
    }

    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public abstract string Description { get; }
    public string Category => "Amplifier";

    /// <summary>
    /// A missing key and a blank value both throw here, so Execute never looks up an empty id.
    /// </summary>
    public string GetAudioComponentId(PresetActionSettings settings)
    {
        if (!settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId) || string.IsNullOrWhiteSpace(audioComponentId))
        {
            throw new InvalidOperationException("Choose a device for this power action.");
        }

        return audioComponentId;
    }

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        var audioComponentId = GetAudioComponentId(actionSettings);
        // The device is looked up directly in context.Components, so an absent device and a
        // disconnected device each produce their own message.
        if (!context.Components.TryGetValue(audioComponentId, out var component))
        {
            throw new InvalidOperationException("The selected power control device is unavailable.");
        }
        if (component.Status != AudioComponentStatus.Connected)
        {
            throw new InvalidOperationException("The selected power control device is not connected.");
        }
        // No EnsurePoweredOn step runs first, because the power command itself sets the device's
        // power state.
        var powerCapability = _capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<IPowerControlCapability>();
        if (powerCapability is null)
        {
            throw new InvalidOperationException("The selected device does not support power control.");
        }
        var result = await ExecutePowerCommand(powerCapability);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.FailureReason ?? "Could not change the device's power state.");
        }
    }

    protected abstract Task<OperationResult> ExecutePowerCommand(IPowerControlCapability power);
}

internal sealed class PowerOnPresetAction(IAudioComponentCapabilitiesResolver capabilitiesResolver)
    : PowerPresetAction(capabilitiesResolver)
{
    public override string Id => "PowerOnPresetAction";
    public override string DisplayName => "Power On";
    public override string Description => "Turn the selected device on or wake it from standby.";
    protected override Task<OperationResult> ExecutePowerCommand(IPowerControlCapability power) => power.PowerOn();
}

internal sealed class StandbyPresetAction(IAudioComponentCapabilitiesResolver capabilitiesResolver)
    : PowerPresetAction(capabilitiesResolver)
{
    public override string Id => "StandbyPresetAction";
    public override string DisplayName => "Standby";
    public override string Description => "Put the selected device into standby.";
    protected override Task<OperationResult> ExecutePowerCommand(IPowerControlCapability power) => power.Standby();
}
