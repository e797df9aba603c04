/*
 * Kinds of payload a protocol response can carry.
 */
namespace ValsaNia.StreamDeckPlugin.Services.Api;

internal enum StreamDeckProtocolResponseKind
{
    SoundControlsList,
    CommandResult,
    DevicesList,
    ComponentsList,
    InputList,
    PresetsList,
    DiracProfileList
}
