/*
 * Registers the analytics service with dependency injection as transient, so each resolution of
 * IAnalyticsService gets a new AnalyticsService.
 */
using ValsaNia.Contracts.Infrastructure;
using ValsaNia.Features.Analytics.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Analytics.Infrastructure;

public class AnalyticsServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddTransient<IAnalyticsService, AnalyticsService>();
    }
}
