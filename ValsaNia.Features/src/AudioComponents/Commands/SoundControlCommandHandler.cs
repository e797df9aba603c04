/*
 * Routes seven amplifier tone and balance commands to one adjustment service. Every Handle
 * overload passes its command to Adjust, which works because each command type can be used as an
 * AmplifierSoundControlCommand. The CommonType and Adjustment fields of that command carry what to
 * change and how, so the handler holds no per-command logic.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal sealed class SoundControlCommandHandler(
    SoundControlAdjustmentService soundControls
)
    : ICommandHandler<IncreaseAmplifierBassCommand>,
        ICommandHandler<DecreaseAmplifierBassCommand>,
        ICommandHandler<IncreaseAmplifierTrebleCommand>,
        ICommandHandler<DecreaseAmplifierTrebleCommand>,
        ICommandHandler<IncreaseAmplifierBalanceCommand>,
        ICommandHandler<DecreaseAmplifierBalanceCommand>,
        ICommandHandler<ToggleAmplifierToneControlsCommand>
{
    public Task<IOperationResult> Handle(IncreaseAmplifierBassCommand command) =>
        Adjust(command);
    public Task<IOperationResult> Handle(DecreaseAmplifierBassCommand command) =>
        Adjust(command);
    public Task<IOperationResult> Handle(IncreaseAmplifierTrebleCommand command) =>
        Adjust(command);
    public Task<IOperationResult> Handle(DecreaseAmplifierTrebleCommand command) =>
        Adjust(command);
    public Task<IOperationResult> Handle(IncreaseAmplifierBalanceCommand command) =>
        Adjust(command);
    public Task<IOperationResult> Handle(DecreaseAmplifierBalanceCommand command) =>
        Adjust(command);
    public Task<IOperationResult> Handle(ToggleAmplifierToneControlsCommand command) =>
        Adjust(command);

    private async Task<IOperationResult> Adjust(AmplifierSoundControlCommand command)
    {
        // Acts on the amplifier the service treats as active and returns the service's operation
        // result unchanged.
        return await soundControls.AdjustActiveAmplifier(command.CommonType, command.Adjustment);
    }
}
