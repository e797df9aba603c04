/*
 * Wraps one control action aimed at a given audio component as a dynamic command, and derives the
 * command's Id from that action. Most actions map to a fixed GUID string. The strings for Mute,
 * PlayPause, Next and Previous equal the Ids of the matching hotkey commands. SelectInput and the
 * fallback arm build the Id from the component's Id instead.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.AudioComponents.Commands;

/// <summary>
/// Unified dynamic command for controlling an audio component. The embedded <see cref="Component"/>
/// is the target of the <see cref="Action"/>.
/// </summary>
internal sealed record AudioComponentCommand(IAudioComponent  Component,
                                             AudioControlAction Action,
                                             string?           InputId = null) : IDynamicCommand
{
    /// <summary>
    /// Play, and any action not listed, falls to the last arm, so a component with Id "amp1" yields
    /// "Play:amp1". SelectInput uses the same format as SelectInputSourceCommand, which ties the Id
    /// to both the component and the input.
    /// </summary>
    public string Id => Action switch
    {
        AudioControlAction.VolumeDown => "9D612C1E-A033-4CFB-BB75-95F32BE8C28B",
        AudioControlAction.VolumeUp   => "EFBEB741-46C5-4164-AE6C-CDE244BA9B72",
        AudioControlAction.Mute       => "65A2EBED-82FC-4E0B-AB0A-254A0A7364F7",
        AudioControlAction.SelectInput => $"SelectInputSource:{Component.Id}:{InputId}",
        AudioControlAction.PlayPause  => "A1B2C3D4-E5F6-47A8-B9C0-D1E2F3A4B5C6",
        AudioControlAction.Stop       => "B2C3D4E5-F6A7-48B9-C0D1-E2F3A4B5C6D7",
        AudioControlAction.Previous   => "D4E5F6A7-B8C9-40D1-E2F3-A4B5C6D7E8F9",
        AudioControlAction.Next       => "C3D4E5F6-A7B8-49C0-D1E2-F3A4B5C6D7E8",
        AudioControlAction.Like       => "22523037-47FC-40CC-AD5C-7E3936624379",
        _                             => $"Play:{Component.Id}",
    };

    /// <summary>
    /// The display text is the enum member's name, such as "VolumeUp".
    /// </summary>
    public string DisplayName => Action.ToString();
}
