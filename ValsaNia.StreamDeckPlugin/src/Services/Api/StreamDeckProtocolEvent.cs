/*
 * Events that can be pushed to clients; each version's CreateEventMessage chooses how they are
 * written.
 */
namespace ValsaNia.StreamDeckPlugin.Services.Api;

internal enum StreamDeckProtocolEvent
{
    DevicesList,
    DeviceUpdated,
    DeviceDiscovered,
    DeviceLost,
    ActiveChanged,
    PresetsList,
    PresetUpdated,
    PresetDeleted,
    Entitlements,
    SoundControlsChanged
}
