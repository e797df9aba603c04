using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

/// <summary>
/// Thin router for <see cref="AudioComponentCommand"/>. All domain logic lives in the executor —
/// this handler just forwards to it.
/// </summary>
internal sealed class AudioComponentCommandHandler : ICommandHandler<AudioComponentCommand>, ICommandHandler<ToggleDevicePowerCommand>
{
    /// <summary>
    /// Both command types go through the same executor, so the per-role and capability rules live
    /// there.
    /// </summary>
    private readonly AudioComponentCommandExecutor _executor;

    public AudioComponentCommandHandler(AudioComponentCommandExecutor executor)
    {
        _executor = executor;
    }

    /// <summary>
    /// InputId is passed on as it is, and only SelectInput reads it.
    /// </summary>
    public Task<IOperationResult?> Handle(AudioComponentCommand command)
        => _executor.ExecuteAsync(command.Action, command.Component, command.InputId);

    public Task<IOperationResult?> Handle(ToggleDevicePowerCommand command)
        => _executor.TogglePowerAsync(command.Component, command.Role);
}
