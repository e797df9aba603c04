/*
 * Handles the Stop hotkey by resolving the component for the Stop action's target role. The shared
 * executor then sends Stop to that component and returns the result.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class StopPlaybackCommandHandler(
    ControlledAudioComponentResolver componentResolver,
    AudioComponentCommandExecutor executor)
    : ICommandHandler<StopPlaybackCommand>
{
    public Task<IOperationResult> Handle(StopPlaybackCommand command)
    {
        var target = componentResolver.FindControlledAudioComponent(AudioControlActions.TargetRole(AudioControlAction.Stop));

        return executor.ExecuteAsync(AudioControlAction.Stop, target);
    }
}
