/*
 * Declares a bindable command that moves control to the next amplifier, and its handler. The
 * handler asks the controller rotator to rotate amplifier controllers in the Up direction. It
 * waits for the rotation to finish, then returns null, so it reports no operation result.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands
{
    class SelectNextAmplifierCommand : IHotkeyCommand
    {
        public string Id => "A7B8C9D0-E1F2-43G4-B5C6-D7E8F9G0H1I2";
        public string DisplayName => "Select Next Amplifier";
        public string Key => "SelectNextAmplifier";
        /// <summary>
        /// No default hotkey is supplied, so a binding must come from elsewhere.
        /// </summary>
        public Hotkey? DefaultHotkey => null;
        public string CategoryDisplayName => "Amplifier selection";
    }

    class SelectNextAmplifierCommandHandler : ICommandHandler<SelectNextAmplifierCommand>
    {
        private readonly IAudioComponentControllerRotator _controllerRotator;

        public SelectNextAmplifierCommandHandler(IAudioComponentControllerRotator rotator)
        {
            _controllerRotator = rotator;
        }

        public async Task<IOperationResult?> Handle(SelectNextAmplifierCommand command)
        {
            await _controllerRotator.RotateControllersAsync(AudioComponentType.Amplifier, SelectionDirection.Up);

            return null;
        }
    }
}
