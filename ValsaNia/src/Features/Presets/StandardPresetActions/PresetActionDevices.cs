/*
 * Checks the device a preset action targets: it reads the device id from the action's parameters,
 * looks it up among the execution context's components, and requires it to be connected and, where
 * the device reports power, switched on. Each failed check throws InvalidOperationException with a
 * message meant for the user.
 */
namespace ValsaNia.Features.Presets.StandardPresetActions;

using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.Presets;

internal static class PresetActionDevices
{
    public const string AudioComponentIdParameterName = "AudioComponentId";

    public static string GetDeviceId(
        PresetActionSettings settings,
        string parameterName = AudioComponentIdParameterName)
    {
        // A missing key and an id that is empty or only whitespace both throw.
        return settings.Parameters.TryGetValue(parameterName, out var id) && !string.IsNullOrWhiteSpace(id)
            ? id
            : throw new InvalidOperationException("Choose a device for this action.");
    }

    public static IAudioComponent GetConnectedDevice(PresetExecutionContext context, string id)
    {
        if (!context.Components.TryGetValue(id, out var component))
        {
            throw new InvalidOperationException("The selected device is unavailable.");
        }

        return component.Status == AudioComponentStatus.Connected
            ? component
            : throw new InvalidOperationException("The selected device is not connected.");
    }

    public static async Task EnsurePoweredOn(
        IAudioComponent component,
        IAudioComponentCapabilitiesResolver resolver)
    {
        var power = resolver.GetCapabilitiesFor(component).FindCapability<IPowerControlCapability>();
        // A device with no power-control capability passes; only a reported state other than On,
        // such as Standby, throws.
        if (power is not null && await power.GetPowerState() != PowerState.On)
        {
            throw new InvalidOperationException("The device is in standby or its power state is unknown. Add Power On and Wait Until Ready before this action.");
        }
    }
}
