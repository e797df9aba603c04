/*
 * Builds commands that switch a given component to one named input source, and handles them. A
 * factory, exposed as IInputSourceSelectionCommandFactory, creates the commands. The handler
 * forwards the component and input Id to the shared executor as a SelectInput action. The input
 * name only feeds the display text.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class SelectInputSourceCommand : IDynamicCommand
{
    public SelectInputSourceCommand(IAudioComponent audioComponent,
                                    string inputSourceId,
                                    string inputSourceName)
    {
        AudioComponent = audioComponent;
        InputSourceId = inputSourceId;
        InputSourceName = inputSourceName;
        // The Id is fixed when the command is built, in the same format AudioComponentCommand uses
        // for SelectInput. Component "amp1" and input "hdmi2" give "SelectInputSource:amp1:hdmi2".
        Id = $"SelectInputSource:{audioComponent.Id}:{inputSourceId}";
    }
    public IAudioComponent AudioComponent { get; }

    public string InputSourceId { get; }

    public string InputSourceName { get; }

    public string Id { get; }

    /// <summary>
    /// The name is wrapped in quotes, e.g. Select input source "HDMI 2".
    /// </summary>
    public string DisplayName => $"Select input source \"{InputSourceName}\"";
}

internal class SelectInputSourceCommandHandler : ICommandHandler<SelectInputSourceCommand>
{
    private readonly Services.AudioComponentCommandExecutor _executor;

    public SelectInputSourceCommandHandler(Services.AudioComponentCommandExecutor executor)
    {
        _executor = executor;
    }

    public Task<IOperationResult?> Handle(SelectInputSourceCommand command)
        => _executor.ExecuteAsync(AudioControlAction.SelectInput, command.AudioComponent, command.InputSourceId);
}

internal class InputSourceSelectionCommandFactory : IInputSourceSelectionCommandFactory
{
    public ICommand CreateSelectCommand(IAudioComponent audioComponent, string inputSourceId, string inputSourceName)
        => new SelectInputSourceCommand(audioComponent, inputSourceId, inputSourceName);
}
