/*
 * Handles volume up by resolving the component for the VolumeUp action's target role, then handing
 * the action and that target to the shared executor, whose result is returned directly.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class TurnAmpVolumeUpCommandHandler(
    ControlledAudioComponentResolver componentResolver,
    AudioComponentCommandExecutor executor)
    : ICommandHandler<TurnAmpVolumeUpCommand>
{
    public Task<IOperationResult> Handle(TurnAmpVolumeUpCommand command)
    {
        var target = componentResolver.FindControlledAudioComponent(AudioControlActions.TargetRole(AudioControlAction.VolumeUp));

        return executor.ExecuteAsync(AudioControlAction.VolumeUp, target);
    }
}
