/*
 * Telemetry's service registration hook; it adds nothing to the collection it receives.
 */
using ValsaNia.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Telemetry.Infrastructure;
public class TelemetryServiceRegistrations : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
    }
}
