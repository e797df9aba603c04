/*
 * Groups the device browser's selection, busy flag, status texts, controls, component snapshot and
 * role cards into one record.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Desktop.Devices;

internal sealed record DeviceBrowserState(string SelectedId, bool Busy, string Message, string Connection, string Details)
{
    public DeviceControls Controls { get; init; } = new();
    public AudioComponentSnapshot? Snapshot { get; init; }
    /// <summary>
    /// Both role cards default to a "No device selected" placeholder, so they are never null,
    /// unlike Snapshot.
    /// </summary>
    public AudioRoleCard Amplifier { get; init; } = new(null, "No device selected", null, null);
    public AudioRoleCard Player { get; init; } = new(null, "No device selected", null, null);
}
