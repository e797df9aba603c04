/*
 * Handles volume down by resolving the component for the VolumeDown action's target role and
 * having the shared executor apply the action. The handler adds no checks of its own and passes
 * the resolved target through as it is.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class TurnAmpVolumeDownCommandHandler(
    ControlledAudioComponentResolver componentResolver,
    AudioComponentCommandExecutor executor)
    : ICommandHandler<TurnAmpVolumeDownCommand>
{
    public Task<IOperationResult> Handle(TurnAmpVolumeDownCommand command)
    {
        var target = componentResolver.FindControlledAudioComponent(AudioControlActions.TargetRole(AudioControlAction.VolumeDown));

        return executor.ExecuteAsync(AudioControlAction.VolumeDown, target);
    }
}
