/*
 * Declares a bootstrap phase callback and a contract for adding services to a collection.
 */
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Infrastructure
{
    internal delegate void BootstrapPhaseStarted(string phaseName);
    internal interface IServiceRegistration
    {
        void AddServices(ServiceCollection services);
    }
}
