/*
 * Moves the currently controlled amplifier to the input source after its active one, wrapping from
 * the last source back to the first. The handler resolves the controlled amplifier and then its
 * input-selection capability, returning null if either is absent. It then reads the source list
 * and the active source id, picks the following entry and sets it. A successful result is returned
 * as is. A failed one is replaced by a message naming the amplifier and the target source.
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
    class SelectNextInputSourceCommand : IHotkeyCommand
    {
        public string Id => "E5F6A7B8-C9D0-41E2-F3A4-B5C6D7E8F9G0";
        public string DisplayName => "Select next input source";
        public string Key => "SelectNextInputSource";
        public Hotkey? DefaultHotkey => null;
        public string CategoryDisplayName => "Amplifier controls";
    }

    class SelectNextInputSourceCommandHandler : ICommandHandler<SelectNextInputSourceCommand>
    {
        private readonly ControlledAudioComponentResolver _componentResolver;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

        public SelectNextInputSourceCommandHandler(ControlledAudioComponentResolver componentResolver, IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            _componentResolver = componentResolver;
            _capabilitiesProvider = capabilitiesProvider;
        }

        public async Task<IOperationResult?> Handle(SelectNextInputSourceCommand command)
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
            // With three sources and the active one at index 1, nextIndex is 2. If the active one
            // is at index 2, nextIndex is 3.
            int nextIndex = inputSources.IndexOf(currentInputSource) + 1;
            // Wraps past the end: an index of 3 in a three-item list becomes 0, the first source.
            if (nextIndex >= inputSources.Length)
            {
                nextIndex = 0;
            }

            AmpSource nextInputSource = inputSources[nextIndex];

            var result = await inputSelection.SetActiveInputSourceById(nextInputSource.Id);
            if (result.IsSuccess)
            {
                return result;
            }

            // Produces, for example, Couldn't switch Brand Model to "Name": reason. When the
            // capability gives no reason, the message ends with a period instead.
            return OperationResult.Failure($"Couldn't switch {ampBase.Brand} {ampBase.Model} to \"{nextInputSource.Name}\"{(result.FailureReason != null ? ": " + result.FailureReason : ".")}");
        }
    }
}
