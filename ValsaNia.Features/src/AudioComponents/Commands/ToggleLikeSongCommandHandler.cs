/*
 * Handles the like toggle by finding the component for the Like action's target role. It passes
 * both to the shared executor, which carries out Like and returns the outcome.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class ToggleLikeSongCommandHandler(
    ControlledAudioComponentResolver componentResolver,
    AudioComponentCommandExecutor executor)
    : ICommandHandler<ToggleLikeSongCommand>
{
    public Task<IOperationResult> Handle(ToggleLikeSongCommand command)
    {
        var target = componentResolver.FindControlledAudioComponent(AudioControlActions.TargetRole(AudioControlAction.Like));

        return executor.ExecuteAsync(AudioControlAction.Like, target);
    }
}
