/*
 * Moves the currently controlled amplifier to the input source before its active one, wrapping
 * from the first source to the last. The handler resolves the controlled amplifier and then its
 * input-selection capability, returning null when either is missing. It then loads the source list
 * and the active source id, steps one entry back and sets that source. Success returns the
 * capability's result unchanged. Failure is rewrapped with a message naming the amplifier and the
 * source it tried to select.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Hotkeys.Services;
using System.Linq;

namespace ValsaNia.Features.AudioComponents.Commands
{
    class SelectPreviousInputSourceCommand : IHotkeyCommand
    {
        public string Id => "F6A7B8C9-D0E1-42F3-A4B5-C6D7E8F9G0H1";
        public string DisplayName => "Select previous input source";
        public string Key => "SelectPreviousInputSource";
        public Hotkey? DefaultHotkey => null;
        public string CategoryDisplayName => "Amplifier controls";
    }

    class SelectPreviousInputSourceCommandHandler : ICommandHandler<SelectPreviousInputSourceCommand>
    {
        private readonly ControlledAudioComponentResolver _componentResolver;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

        public SelectPreviousInputSourceCommandHandler(ControlledAudioComponentResolver componentResolver, IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            _componentResolver = componentResolver;
            _capabilitiesProvider = capabilitiesProvider;
        }

        public async Task<IOperationResult?> Handle(SelectPreviousInputSourceCommand command)
        {
            IAudioComponent? ampBase = _componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier);
            if (ampBase == null)
            {
                return null;
            }

            IInputSelectionCapability? inputSelection = _capabilitiesProvider.GetCapabilitiesFor(ampBase).FindCapability<IInputSelectionCapability>();

            if (inputSelection == null)
            {
                return null;
            }

            AmpSource[] inputSources = await inputSelection.GetInputSources();
            string currentInputSourceId = await inputSelection.GetActiveInputSourceId();
            AmpSource? currentInputSource = inputSources.FirstOrDefault(i => i.Id == currentInputSourceId);
            // With four sources and the active one at index 2, nextIndex is 1. If the active one
            // is at index 0, nextIndex is -1.
            int nextIndex = inputSources.IndexOf(currentInputSource) - 1;
            // Wraps below the start: an index of -1 in a four-item list becomes 3, the last
            // source.
            if (nextIndex < 0)
            {
                nextIndex = inputSources.Length - 1;
            }

            AmpSource nextInputSource = inputSources[nextIndex];

            var result = await inputSelection.SetActiveInputSourceById(nextInputSource.Id);
            if (result.IsSuccess)
            {
                return result;
            }
            
            // Gives, for example, Couldn't switch Brand Model to "Name": reason. When no failure
            // reason is available, the message ends with a period.
            return OperationResult.Failure($"Couldn't switch {ampBase.Brand} {ampBase.Model} to \"{nextInputSource.Name}\"{(result.FailureReason != null ? ": " + result.FailureReason : ".")}");
        }
    }
}
