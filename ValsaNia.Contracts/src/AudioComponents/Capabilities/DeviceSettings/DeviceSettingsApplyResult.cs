/*
 * Outcome of saving settings: a message and whether reconnecting is required.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

    public sealed record DeviceSettingsApplyResult(
        string Message = "Settings saved.",
        bool ReconnectRequired = false);
