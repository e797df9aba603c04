/*
 * Carries a request to step or toggle one sound control on a given component, and its handler
 * passes every field unchanged to SoundControlAdjustmentService.AdjustValue and returns whatever
 * result that call produces.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal sealed record AdjustSoundControlCommand(
    IAudioComponent Component,
    AudioComponentType ComponentType,
    string ControlId,
    int Steps,
    bool Toggle,
    bool RequireActiveTarget) : IDynamicCommand
{
    /// <summary>
    /// Steps, Toggle and RequireActiveTarget are left out of the Id, so a toggle and a step on the
    /// same control of the same component share one Id.
    /// </summary>
    public string Id => $"AdjustSoundControl:{Component.Id}:{ComponentType}:{ControlId}";
    public string DisplayName => Toggle ? "Toggle sound control" : "Adjust sound control";
}

internal sealed class AdjustSoundControlCommandHandler : ICommandHandler<AdjustSoundControlCommand>
{
    private readonly SoundControlAdjustmentService _adjustments;

    public AdjustSoundControlCommandHandler(SoundControlAdjustmentService adjustments)
    {
        _adjustments = adjustments;
    }

    public async Task<IOperationResult?> Handle(AdjustSoundControlCommand command)
    {
        // The handler adds no checks of its own, and a null result from the service passes
        // straight through.
        return await _adjustments.AdjustValue(command.Component, command.ComponentType, command.ControlId, command.Steps, command.Toggle, command.RequireActiveTarget);
    }
}
