/*
 * Requests a client can have IStreamDeckProtocolOperations.ExecuteAsync run, kept apart from any
 * wire format; each value has a like-named string constant in MessageTypes.
 */
namespace ValsaNia.StreamDeckPlugin.Services.Api;

internal enum StreamDeckProtocolOperation
{
    SoundControlsList,
    SoundControlSet,
    SoundControlAdjust,
    SoundControlToggle,
    VolumeSet,
    VolumeAdjust,
    VolumeMute,
    TransportPlay,
    TransportPause,
    TransportToggle,
    TransportNext,
    TransportPrevious,
    TransportToggleLike,
    InputSet,
    InputList,
    PresetsList,
    PresetExecute,
    AppShow,
    DevicesList,
    ComponentsList,
    DiracProfileList,
    DiracProfileActivate
}
