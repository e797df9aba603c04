/*
 * Declares a bindable command that moves control to the next music player, and its handler. The
 * handler asks the controller rotator to rotate music-player controllers in the Up direction. It
 * awaits that rotation and returns null, so it reports no operation result.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands
{
    class SelectNextMusicPlayerCommand : IHotkeyCommand
    {
        public string Id => "D0E1F2G3-H4I5-46J7-E8F9-G0H1I2J3K4L5";
        public string DisplayName => "Select Next Music Player";
        public string Key => "SelectNextMusicPlayer";
        /// <summary>
        /// Grouped with the previous-player command under the same category name.
        /// </summary>
        public Hotkey? DefaultHotkey => null;
        public string CategoryDisplayName => "Player selection";
    }

    class SelectNextMusicPlayerCommandHandler : ICommandHandler<SelectNextMusicPlayerCommand>
    {
        private readonly IAudioComponentControllerRotator _controllerRotator;

        public SelectNextMusicPlayerCommandHandler(IAudioComponentControllerRotator rotator)
        {
            _controllerRotator = rotator;
        }

        public async Task<IOperationResult?> Handle(SelectNextMusicPlayerCommand command)
        {
            await _controllerRotator.RotateControllersAsync(AudioComponentType.MusicPlayer, SelectionDirection.Up);

            return null;
        }
    }
}
