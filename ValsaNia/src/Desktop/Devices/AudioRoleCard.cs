using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Desktop.Devices;

/// <summary>
/// What one role (amplifier or music player) shows: the selected device, its connection text, the
/// controls read from it and, for the player, what is playing. Controls stay null until the
/// device is connected and read.
/// </summary>
internal sealed record AudioRoleCard(AudioComponentRegistration? Device, string Connection, DeviceControls? Controls,
    AudioComponentSnapshot? Snapshot)
{
    public bool IsConnected => Connection == "Connected";
}
