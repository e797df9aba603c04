/*
 * Shared string ids for built-in commands, used wherever code finds or runs a command by id, as
 * with ICommandRegistry.FindCommand and ICommandService.ExecuteCommand(string). Lookups match the
 * exact string, so each value must stay unique and unchanged once other code refers to it.
 */
namespace ValsaNia.Contracts.Features.Commands;

public static class StandardCommandIds
{
    /// <summary>
    /// The amplifier bass, treble, balance and tone-control ids are plain readable names.
    /// </summary>
    public const string IncreaseAmplifierBassCommand = "IncreaseAmplifierBass";
    public const string DecreaseAmplifierBassCommand = "DecreaseAmplifierBass";
    public const string IncreaseAmplifierTrebleCommand = "IncreaseAmplifierTreble";
    public const string DecreaseAmplifierTrebleCommand = "DecreaseAmplifierTreble";
    public const string IncreaseAmplifierBalanceCommand = "IncreaseAmplifierBalance";
    public const string DecreaseAmplifierBalanceCommand = "DecreaseAmplifierBalance";
    public const string ToggleAmplifierToneControlsCommand = "ToggleAmplifierToneControls";
    /// <summary>
    /// From here on the ids are hyphen-grouped codes. Nothing here parses them, so treat each one
    /// as opaque text and copy it exactly.
    /// </summary>
    public const string ToggleLikeSongCommand = "22523037-47FC-40CC-AD5C-7E3936624379";
    public const string ExitApplicationCommand = "C4BB52B3-4DAE-4347-B661-EBC05A4214B4";
    public const string ShowApplicationCommand = "8F7DF29A-8FED-4908-9E91-4EAD8D788998";
    public const string ShowSettingsCommand = "D3AD3CBE-2C9F-41BB-9458-45DCC0697210";
    public const string TurnAmpVolumeDownCommand = "9D612C1E-A033-4CFB-BB75-95F32BE8C28B";
    public const string TurnAmpVolumeUpCommand = "EFBEB741-46C5-4164-AE6C-CDE244BA9B72";
    public const string MuteAmpCommand = "65A2EBED-82FC-4E0B-AB0A-254A0A7364F7";
    /// <summary>
    /// Paired ids such as next and previous differ only in their values, so swapping two values
    /// would swap the commands they run.
    /// </summary>
    public const string PlayPauseCommand = "A1B2C3D4-E5F6-47A8-B9C0-D1E2F3A4B5C6";
    public const string StopPlaybackCommand = "B2C3D4E5-F6A7-48B9-C0D1-E2F3A4B5C6D7";
    public const string NextTrackCommand = "C3D4E5F6-A7B8-49C0-D1E2-F3A4B5C6D7E8";
    public const string PreviousTrackCommand = "D4E5F6A7-B8C9-40D1-E2F3-A4B5C6D7E8F9";
    public const string SelectNextInputSourceCommand = "E5F6A7B8-C9D0-41E2-F3A4-B5C6D7E8F9G0";
    public const string SelectPreviousInputSourceCommand = "F6A7B8C9-D0E1-42F3-A4B5-C6D7E8F9G0H1";
    public const string SelectNextAmplifierCommand = "A7B8C9D0-E1F2-43G4-B5C6-D7E8F9G0H1I2";
    public const string SelectPreviousAmplifierCommand = "B8C9D0E1-F2G3-44H5-C6D7-E8F9G0H1I2J3";
    public const string SelectPreviousMusicPlayerCommand = "C9D0E1F2-G3H4-45I6-D7E8-F9G0H1I2J3K4";
    public const string SelectNextMusicPlayerCommand = "D0E1F2G3-H4I5-46J7-E8F9-G0H1I2J3K4L5";
    public const string OpenQueueCommand = "F1A2B3C4-D5E6-47F8-A9B0-C1D2E3F4A5B6";
    public const string OpenMediaBrowserCommand = "A2B3C4D5-E6F7-48A9-B0C1-D2E3F4A5B6C7";
}
