/*
 * Contract for adding a module's services to a concrete ServiceCollection.
 */
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Contracts.Infrastructure;

public interface IServiceRegistration
{
    void AddServices(ServiceCollection services);
}
