/*
 * Carries a request to set one numeric sound control on an audio component, handles it through the
 * adjustment service, and provides a factory for this and related sound-control commands. The
 * command stores the component, its type, the control id, the target value and a cancellation
 * token. The handler forwards all five to SetValue and returns that call's result. The factory's
 * other methods build choice, adjust and toggle commands.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands
{
    sealed class SetSoundControlCommand : IDynamicCommand
    {
        public SetSoundControlCommand(
            IAudioComponent component,
            AudioComponentType componentType,
            string controlId,
            double value,
            CancellationToken cancellationToken = default)
        {
            Component = component;
            ComponentType = componentType;
            ControlId = controlId;
            Value = value;
            // Handle receives only the command, so the token travels inside it to reach the
            // service call.
            CancellationToken = cancellationToken;
        }

        public IAudioComponent Component { get; }
        public AudioComponentType ComponentType { get; }
        public string ControlId { get; }
        public double Value { get; }
        public CancellationToken CancellationToken { get; }
        /// <summary>
        /// The value is not part of the id, so setting the same control to 0.3 or to 0.7 yields the
        /// same id.
        /// </summary>
        public string Id => $"SetSoundControl:{Component.Id}:{ComponentType}:{ControlId}";
        public string DisplayName => "Set sound control";
    }

    sealed class SetSoundControlCommandHandler : ICommandHandler<SetSoundControlCommand>
    {
        private readonly SoundControlAdjustmentService _adjustments;

        public SetSoundControlCommandHandler(SoundControlAdjustmentService adjustments)
        {
            _adjustments = adjustments;
        }

        public async Task<IOperationResult?> Handle(SetSoundControlCommand command)
        {
            return await _adjustments.SetValue(
                command.Component,
                command.ComponentType,
                command.ControlId,
                command.Value,
                command.CancellationToken);
        }
    }

    sealed class SoundControlCommandFactory : ISoundControlCommandFactory
    {
        public ICommand CreateSetValueCommand(
            IAudioComponent component,
            AudioComponentType componentType,
            string controlId,
            double value,
            CancellationToken cancellationToken = default)
            => new SetSoundControlCommand(component, componentType, controlId, value, cancellationToken);

        /// <summary>
        /// Choice commands take a string option id instead of a number. The requireActiveTarget
        /// flag is passed straight through to the command.
        /// </summary>
        public ICommand CreateSetChoiceCommand(
            IAudioComponent component,
            AudioComponentType componentType,
            string controlId,
            string optionId,
            CancellationToken cancellationToken = default,
            bool requireActiveTarget = false)
            => new SetSoundControlChoiceCommand(
                component,
                componentType,
                controlId,
                optionId,
                cancellationToken,
                requireActiveTarget);

        /// <summary>
        /// Passes steps unchanged, with false in the position where CreateToggleCommand passes
        /// true.
        /// </summary>
        public ICommand CreateAdjustValueCommand(
            IAudioComponent component,
            AudioComponentType componentType,
            string controlId,
            int steps,
            bool requireActiveTarget = false)
            => new AdjustSoundControlCommand(component, componentType, controlId, steps, false, requireActiveTarget);

        /// <summary>
        /// A toggle reuses the adjust command with exactly one step and that flag set to true.
        /// Unlike the set methods, the adjust and toggle methods take no cancellation token.
        /// </summary>
        public ICommand CreateToggleCommand(
            IAudioComponent component,
            AudioComponentType componentType,
            string controlId,
            bool requireActiveTarget = false)
            => new AdjustSoundControlCommand(component, componentType, controlId, 1, true, requireActiveTarget);
    }
}
