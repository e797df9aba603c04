using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.QueueManagement.Commands;
using ValsaNia.Infrastructure;

namespace ValsaNia.Features.QueueManagement;

/// <summary>
/// The Open Queue command (the up-next control's button and its hotkey run it by id; CommandsFeature puts every
/// registered ICommand into the command registry) and its handler, which activates the queue management mode.
/// </summary>
internal class QueueManagementServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddSingleton<ICommand, OpenQueueCommand>();
        services.AddTransient<ICommandHandler<OpenQueueCommand>, OpenQueueCommandHandler>();
    }
}
