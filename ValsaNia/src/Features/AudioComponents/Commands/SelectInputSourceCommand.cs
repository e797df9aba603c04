/*
 * Defines a command that selects one input source on one specific audio component, along with its
 * handler and the factory that builds it. The factory wraps the component, source id and source
 * name into the command. The handler later resolves that component's input-selection capability
 * and forwards the source id. It returns null when the component lacks that capability.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.AudioComponents.Commands
{
    class SelectInputSourceCommand : IDynamicCommand
    {
        public SelectInputSourceCommand(IAudioComponent audioComponent, string inputSourceId, string inputSourceName)
        {
            AudioComponent = audioComponent;
            InputSourceId = inputSourceId;
            InputSourceName = inputSourceName;
            // The id joins the component id and the source id, so component "amp1" with source
            // "hdmi" gives "SelectInputSource:amp1:hdmi". The display name is not part of it.
            Id = $"SelectInputSource:{audioComponent.Id}:{inputSourceId}";
        }

        public IAudioComponent AudioComponent { get; }

        public string InputSourceId { get; }
        public string InputSourceName { get; }

        public string Id { get; }
        /// <summary>
        /// The display text uses the readable source name, while the id above uses the source id.
        /// </summary>
        public string DisplayName => $"Select input source \"{InputSourceName}\"";
    }

    class SelectInputSourceCommandHandler : ICommandHandler<SelectInputSourceCommand>
    {
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

        public SelectInputSourceCommandHandler(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            _capabilitiesProvider = capabilitiesProvider;
        }

        public async Task<IOperationResult?> Handle(SelectInputSourceCommand command)
        {
            IInputSelectionCapability? cap = _capabilitiesProvider.GetCapabilitiesFor(command.AudioComponent).FindCapability<IInputSelectionCapability>();
            if (cap == null)
            {
                return null;
            }

            // The capability's own result is passed through unchanged, so a failed switch reaches
            // the caller as that failure.
            return await cap.SetActiveInputSourceById(command.InputSourceId);
        }
    }

    class InputSourceSelectionCommandFactory : IInputSourceSelectionCommandFactory
    {
        public ICommand CreateSelectCommand(
            IAudioComponent audioComponent,
            string inputSourceId,
            string inputSourceName)
        {
            return new SelectInputSourceCommand(audioComponent, inputSourceId, inputSourceName);
        }
    }
}
