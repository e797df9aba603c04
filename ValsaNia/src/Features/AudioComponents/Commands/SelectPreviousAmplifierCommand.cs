/*
 * Declares a bindable command that moves control to the previous amplifier, and its handler. The
 * handler asks the controller rotator to rotate amplifier controllers in the Down direction. It
 * waits for the rotation to complete, then returns null, so no operation result is reported.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands
{
    class SelectPreviousAmplifierCommand : IHotkeyCommand
    {
        public string Id => "B8C9D0E1-F2G3-44H5-C6D7-E8F9G0H1I2J3";
        public string DisplayName => "Select Previous Amplifier";
        public string Key => "SelectPreviousAmplifier";
        /// <summary>
        /// Shares its category name with the next-amplifier command.
        /// </summary>
        public Hotkey? DefaultHotkey => null;
        public string CategoryDisplayName => "Amplifier selection";
    }

    class SelectPreviousAmplifierCommandHandler : ICommandHandler<SelectPreviousAmplifierCommand>
    {
        private readonly IAudioComponentControllerRotator _controllerRotator;

        public SelectPreviousAmplifierCommandHandler(IAudioComponentControllerRotator rotator)
        {
            _controllerRotator = rotator;
        }

        public async Task<IOperationResult?> Handle(SelectPreviousAmplifierCommand command)
        {
            await _controllerRotator.RotateControllersAsync(AudioComponentType.Amplifier, SelectionDirection.Down);

            return null;
        }
    }
}
