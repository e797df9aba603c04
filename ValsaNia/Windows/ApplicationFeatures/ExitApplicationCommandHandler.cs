using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Features.ApplicationFeatures.CommandHandlers;
using ValsaNia.Features.ApplicationFeatures.Commands;
using ValsaNia.Features.UserFeedback;
using ValsaNia.Infrastructure;

namespace ValsaNia.Features.ApplicationFeatures;

/// <summary>
/// Ends the program on ExitApplicationCommand (the tray's Exit, closing the main window, the system-menu and
/// jump-list Quit, the update installer); first offers the feedback dialog when no device connected this run.
/// </summary>
internal sealed class ExitApplicationCommandHandler(IFeatureManager features, IDispatcherService dispatcher, IApplicationLifetimeService lifetime)
    : ICommandHandler<ExitApplicationCommand>
{
    public async Task<IOperationResult> Handle(ExitApplicationCommand command)
    {
        await dispatcher.InvokeAsync(() =>
        {
            foreach (var feedback in features.GetAllActiveFeatures().OfType<IUserFeedbackFeature>())
                feedback.ShowFeedbackPromptIfNeeded();
        });
        lifetime.Shutdown();
        return OperationResult.Success();
    }
}

/// <summary>
/// The application commands the tray, the update dialog and hotkeys run by id (CommandsFeature puts every registered ICommand
/// into the command registry) and their handlers.
/// </summary>
internal class ApplicationCommandsServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddSingleton<ICommand, ExitApplicationCommand>();
        services.AddTransient<ICommandHandler<ExitApplicationCommand>, ExitApplicationCommandHandler>();
        services.AddSingleton<ICommand>(new ShowSettingsCommand());
        services.AddTransient<ICommandHandler<ShowSettingsCommand>, ShowSettingsCommandHandler>();
        services.AddSingleton<ICommand, ShowApplicationCommand>();
        services.AddTransient<ICommandHandler<ShowApplicationCommand>, ShowApplicationCommandHandler>();
    }
}
