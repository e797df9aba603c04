/*
 * Wire names for protocol messages, written as lowercase strings with dot-separated segments.
 * Request, event and reply names all live in this one table. The enums in the Api namespace name
 * most of the same messages without using these strings.
 */
namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// Message type constants for Stream Deck plugin protocol.
/// </summary>
internal static class MessageTypes
{
    public const string SoundControlsList = "sound.controls.list";
    /// <summary>
    /// An event name; it pairs with StreamDeckProtocolEvent.SoundControlsChanged, not with any
    /// operation.
    /// </summary>
    public const string SoundControlsChanged = "sound.controls.changed";
    public const string SoundControlSet = "sound.control.set";
    public const string SoundControlAdjust = "sound.control.adjust";
    public const string SoundControlToggle = "sound.control.toggle";
    /// <summary>
    /// No operation, event or response-kind member carries this name.
    /// </summary>
    public const string ApiVersion = "api.version";
    public const string DevicesList = "devices.list";
    public const string DeviceUpdated = "device.updated";
    public const string DeviceDiscovered = "device.discovered";
    public const string DeviceLost = "device.lost";
    public const string ActiveChanged = "active.changed";
    public const string VolumeSet = "volume.set";
    public const string VolumeAdjust = "volume.adjust";
    public const string VolumeMute = "volume.mute";
    public const string TransportPlay = "transport.play";
    public const string TransportPause = "transport.pause";
    public const string TransportToggle = "transport.toggle";
    public const string TransportNext = "transport.next";
    public const string TransportPrevious = "transport.previous";
    public const string InputSet = "input.set";
    public const string InputList = "input.list";
    /// <summary>
    /// The only name here with a hyphen inside a segment.
    /// </summary>
    public const string TransportToggleLike = "transport.toggle-like";
    public const string PresetsList = "presets.list";
    public const string PresetExecute = "preset.execute";
    public const string PresetUpdated = "preset.updated";
    public const string PresetDeleted = "preset.deleted";
    public const string DiracProfileList = "dirac.profile.list";
    public const string DiracProfileActivate = "dirac.profile.activate";
    public const string AppShow = "app.show";
    public const string ComponentsList = "components.list";
    /// <summary>
    /// Neither catalog name has an enum member; the message handler serves actions.list.v2 through
    /// GetActionsListMessageAsync.
    /// </summary>
    public const string ActionsList = "actions.list";
    public const string ActionsListV2 = "actions.list.v2";
    /// <summary>
    /// Shares its name with StreamDeckProtocolResponseKind.CommandResult.
    /// </summary>
    public const string CommandResult = "command.result";
}
