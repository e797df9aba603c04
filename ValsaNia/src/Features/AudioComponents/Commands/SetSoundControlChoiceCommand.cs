/*
 * Carries a request to pick one named option on a sound control, and its handler passes the
 * component, type, control, option, cancellation token and target flag straight to
 * SoundControlAdjustmentService.SetChoice.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;
using System.Threading;

namespace ValsaNia.Features.AudioComponents.Commands;

internal sealed record SetSoundControlChoiceCommand(
    IAudioComponent Component,
    AudioComponentType ComponentType,
    string ControlId,
    string OptionId,
    CancellationToken CancellationToken,
    bool RequireActiveTarget = false) : IDynamicCommand
{
    /// <summary>
    /// OptionId is not part of the Id, so choosing different options on one control yields the same
    /// Id.
    /// </summary>
    public string Id => $"SetSoundControl:{Component.Id}:{ComponentType}:{ControlId}";
    public string DisplayName => "Select sound option";
}

internal sealed class SetSoundControlChoiceCommandHandler : ICommandHandler<SetSoundControlChoiceCommand>
{
    private readonly SoundControlAdjustmentService _adjustments;

    public SetSoundControlChoiceCommandHandler(SoundControlAdjustmentService adjustments)
    {
        _adjustments = adjustments;
    }

    public async Task<IOperationResult?> Handle(SetSoundControlChoiceCommand command)
    {
        return await _adjustments.SetChoice(command.Component, command.ComponentType, command.ControlId, command.OptionId, command.CancellationToken, command.RequireActiveTarget);
    }
}
