/*
 * Declares a bindable command that moves control to the previous music player, and its handler.
 * The handler asks the controller rotator to rotate music-player controllers in the Down
 * direction. It awaits the rotation and then returns null, so callers receive no operation result.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands
{
    class SelectPreviousMusicPlayerCommand : IHotkeyCommand
    {
        public string Id => "C9D0E1F2-G3H4-45I6-D7E8-F9G0H1I2J3K4";
        public string DisplayName => "Select Previous Music Player";
        public string Key => "SelectPreviousMusicPlayer";
        /// <summary>
        /// Uses the same category name as the next-player command, so both can be grouped together.
        /// </summary>
        public Hotkey? DefaultHotkey => null;
        public string CategoryDisplayName => "Player selection";
    }

    class SelectPreviousMusicPlayerCommandHandler : ICommandHandler<SelectPreviousMusicPlayerCommand>
    {
        private readonly IAudioComponentControllerRotator _controllerRotator;

        public SelectPreviousMusicPlayerCommandHandler(IAudioComponentControllerRotator rotator)
        {
            _controllerRotator = rotator;
        }

        public async Task<IOperationResult?> Handle(SelectPreviousMusicPlayerCommand command)
        {
            await _controllerRotator.RotateControllersAsync(AudioComponentType.MusicPlayer, SelectionDirection.Down);

            return null;
        }
    }
}
