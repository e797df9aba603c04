using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Features.ApplicationFeatures.Modes;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.ApplicationFeatures.CommandHandlers;

/// <summary>
/// Handles <see cref="ShowSettingsCommand"/> by activating the settings mode on the UI thread.
/// </summary>
/// <param name="modeRegistry">The registry of application modes.</param>
/// <param name="dispatcherService">The service used to run the activation on the UI thread.</param>
internal class ShowSettingsCommandHandler(
    IApplicationModeRegistry modeRegistry,
    IDispatcherService dispatcherService)
    : ICommandHandler<ShowSettingsCommand>
{
    private readonly IApplicationModeRegistry _modeRegistry = modeRegistry;
    private readonly IDispatcherService _dispatcherService = dispatcherService;

    /// <inheritdoc />
    public async Task<IOperationResult?> Handle(ShowSettingsCommand command)
    {
        // Activation has to run on the UI thread, so the call waits until the dispatcher has run
        // it and passes the command's tab and context to the settings mode.
        await _dispatcherService.InvokeAsync(() =>
            _modeRegistry.Activate("settings", new SettingsActivationPayload(command.OpenTab, command.ContextId)));
        // This command produces no operation result, so null is returned once the activation has
        // completed.
        return null;
    }
}
