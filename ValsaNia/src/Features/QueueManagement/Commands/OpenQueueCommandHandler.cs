/*
 * Handles the open-queue command by asking the secondary-mode service to activate
 * "queue-management" with no argument. It then completes synchronously.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.QueueManagement.Commands;

/// <summary>
/// Handles the OpenQueueCommand by activating the queue management mode.
/// </summary>
internal class OpenQueueCommandHandler : ICommandHandler<OpenQueueCommand>
{
    private readonly ISecondaryModeActivationService _activationService;

    public OpenQueueCommandHandler(ISecondaryModeActivationService activationService)
    {
        _activationService = activationService;
    }

    public Task<IOperationResult> Handle(OpenQueueCommand command)
    {
        _activationService.Activate("queue-management", null);
        // The completed task's result is null, so callers receive no operation result to inspect.
        return Task.FromResult<IOperationResult>(null!);
    }
}
